/*
 * Carries one license's fields and turns them into, and back from, a single delimited string that
 * SPLicense encrypts into its key. ToKeyReadyString writes ten fields in a fixed order joined by
 * one long separator token. FromKeyReadyString splits on the same token and reads the fields back
 * by position, so the two methods must change together. Dates are written in UTC with en-US
 * formatting and read back assuming UTC, which keeps the round trip independent of the machine's
 * culture. Company, Issuer and IssuingDate are skipped by XML serialization, so in a saved file
 * they live only inside the key.
 */
using System;
using System.Text;
using System.Globalization;
using MireZo.CommonLib.Enums;
using System.Xml.Serialization;

namespace MireZo.LicenseLib
{
    [Serializable]
    public class LicenseInfo
    {
        #region // Properties ...
        public string GUID	            { get; set; }
        public LicenseType LicenseType  { get; set; }
        public InstallationType InstallationType { get; set; }
        public string InstanceName      { get; set; }
        public DateTime ExpirationDate  { get; set; }
        public int NumberOfDatabases    { get; set; }
        public string FeatureList	    { get; set; }
        [XmlIgnore]
        public string Company               { get; set; }
        [XmlIgnore]
        public string Issuer                { get; set; }
        [XmlIgnore]
        public DateTime IssuingDate     { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// XmlSerializer uses this parameterless constructor when it deserializes, so every
        /// instance starts with a new GUID and the current time before the XML values overwrite
        /// them; the XmlIgnore properties keep these defaults.
        /// </summary>
        public LicenseInfo()
        {
            GUID = Guid.NewGuid().ToString();
            LicenseType = LicenseType.None;
            InstallationType = InstallationType.Default;
            InstanceName = string.Empty;
            ExpirationDate = DateTime.Now;
            NumberOfDatabases = 50;
            FeatureList = ConstLit.DEF_FEATURES_LIST;
            Company = string.Empty;
            Issuer = string.Empty;
            IssuingDate = DateTime.Now;
        }

        /// <summary>
        /// Failure is not reported here because FromKeyReadyString's return value is dropped: a
        /// damaged string leaves the fields parsed before the failing element set, and the rest at
        /// their type defaults, such as a null GUID.
        /// </summary>
        public LicenseInfo(string keyReadyString)
        {
            FromKeyReadyString(keyReadyString);
        }
        #endregion

        #region // Methods ...
        // Construct string what to encrypt ...
        public string ToKeyReadyString()
        {
            StringBuilder ret = new StringBuilder();
            ret.Append(GUID);
            // The separator must never occur inside a field value, or FromKeyReadyString splits at
            // the wrong place and shifts every later field.
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            // Enums are written by name, and FromKeyReadyString parses them back ignoring case.
            ret.Append(LicenseType.ToString());
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(InstallationType.ToString());
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(this.InstanceName);
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            CultureInfo ci = new CultureInfo("en-US");
            // Converted to UTC before formatting; for example, a local 14:00 at UTC+2 is written
            // as 12:00:00 PM.
            ret.Append(this.ExpirationDate.ToUniversalTime().ToString(ci));
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(this.NumberOfDatabases.ToString());
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(this.FeatureList);
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(this.Company);
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(this.Issuer);
            ret.Append("__ED2AE510-0019-4a6e-A06A-125BE4049664__");
            ret.Append(this.IssuingDate.ToUniversalTime().ToString(ci));
            return ret.ToString();
        }

        /// <summary>
        /// Multiline dump for logs, indented to nest under SPLicense and LicenseSet output; dates
        /// here use local time and the current culture, unlike the key string.
        /// </summary>
        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();
            retVal.AppendFormat("        GUID:{0}", GUID);
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        LicenseType:{0}", LicenseType.ToString());
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        InstallationType:{0}", InstallationType.ToString());
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        InstanceName:{0}", InstanceName);
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        ExpirationDate:{0}", ExpirationDate.ToString());
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        NumberOfDatabases:{0}", NumberOfDatabases.ToString());
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        Company:{0}", Company);
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        Issuer:{0}", Issuer);
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        IssuingDate:{0}", IssuingDate.ToString());
            retVal.Append(Environment.NewLine);
            retVal.AppendFormat("        Feature List:{0}", FeatureList);
            return retVal.ToString();
        }

        // Construct info from encrypted key ...
        public LicenseLibRetVal FromKeyReadyString(string keyReadyString)
        {
            LicenseLibRetVal retVal = LicenseLibRetVal.Ok;
            try 
            {
                DateTime dtTmp = new DateTime(); ;
                string[] separator = { "__ED2AE510-0019-4a6e-A06A-125BE4049664__" };
                // StringSplitOptions.None keeps empty elements, so an empty field such as a blank
                // InstanceName still holds its position.
                string[] elements = keyReadyString.Split(separator, StringSplitOptions.None);
                this.GUID = elements[0];
                // Fewer than ten elements, an unknown enum name or a non-numeric database count
                // each throw, and the catch below turns any of these into LicenseKeyDamaged.
                this.LicenseType = (LicenseType)Enum.Parse(typeof(LicenseType), elements[1], true);
                this.InstallationType = (InstallationType)Enum.Parse(typeof(InstallationType), elements[2], true);
                this.InstanceName = elements[3];
                CultureInfo ci = new CultureInfo("en-US");
                DateTimeStyles styles = DateTimeStyles.AssumeUniversal;
                // TryParse's result is not checked, so unparsable text stores DateTime.MinValue;
                // with AssumeUniversal alone, a parsed value comes back converted to local time.
                DateTime.TryParse(elements[4], ci, styles, out dtTmp);
                this.ExpirationDate = dtTmp;
                this.NumberOfDatabases = int.Parse(elements[5]);
                this.FeatureList = elements[6];
                this.Company = elements[7];
                this.Issuer = elements[8];
                DateTime.TryParse(elements[9], ci, styles, out dtTmp);
                this.IssuingDate = dtTmp;

            } 
            catch (Exception)
            {
                // Fields assigned before the failure keep their new values; the earlier state is
                // not restored.
                retVal = LicenseLibRetVal.LicenseKeyDamaged;
            }
            return retVal;
        }

        #endregion
    }
}
