/*
 * Pairs a readable LicenseInfo with its encrypted Key string, both serialized to XML. InfoToKey
 * encrypts Info's key-ready string through Encryption with EncryptionType.Rijndael, and GetFromKey
 * decrypts Key back into Info. CheckKeyValidity decrypts into a separate object and compares it
 * with Info without changing Info, keeping that decoded copy for ToString.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using MireZo.CommonLib.Enums;
using MireZo.CommonLib.Utils;

namespace MireZo.LicenseLib
{
    [Serializable]
    [XmlInclude(typeof(LicenseInfo))]

    public class SPLicense
    {
        /// <summary>
        /// Decoded copy from the last CheckKeyValidity call; it stays null until that method runs.
        /// </summary>
        [XmlIgnore]
        protected LicenseInfo licenseInfoFromKey;

        #region // Properties ...
        public LicenseInfo Info { get; set; }
        public string Key { get; set; }
        #endregion

        #region Constructors
        public SPLicense()
        {
            Info = new LicenseInfo();
            Key = string.Empty;
        }

        /// <summary>
        /// Builds the license from a stored key: Info starts with defaults and is then overwritten
        /// from the decrypted key, and GetFromKey's status is ignored, so a bad key leaves a partly
        /// filled Info.
        /// </summary>
        public SPLicense(string encryptedKey)
        {
            Info = new LicenseInfo();
            Key = encryptedKey;
            GetFromKey();
        }
        #endregion

        #region // Methods ...
        protected string CreateKey()
        {
            string retVal = string.Empty;
            retVal = Encryption.EncryptPassword(this.Info.ToKeyReadyString(), EncryptionType.Rijndael);
            return retVal;
        }

        public void InfoToKey()
        {
            this.Key = CreateKey();
        }

        /// <summary>
        /// Overwrites Info in place, and returns LicenseKeyDamaged when the decrypted text does not
        /// yield valid fields.
        /// </summary>
        public LicenseLibRetVal GetFromKey()
        {
            LicenseLibRetVal retVal = LicenseLibRetVal.Ok;
            string decrypted = Encryption.DecryptPassword(this.Key, EncryptionType.Rijndael);
            retVal = Info.FromKeyReadyString(decrypted);
            return retVal;
        }

        public LicenseLibRetVal CheckKeyValidity()
        {
            LicenseLibRetVal retVal = LicenseLibRetVal.Ok;
            string decrypted = Encryption.DecryptPassword(this.Key, EncryptionType.Rijndael);
            // The constructor swallows parse failures, so a damaged key gives default or partial
            // fields that then fail the comparison below.
            licenseInfoFromKey = new LicenseInfo(decrypted);
            // Company, Issuer and IssuingDate are not compared, and ExpirationDate is compared by
            // calendar date only, so two values at 09:00 and 17:00 on the same day still match.
            if (licenseInfoFromKey.GUID != Info.GUID ||
                licenseInfoFromKey.LicenseType != Info.LicenseType ||
                licenseInfoFromKey.InstallationType != Info.InstallationType ||
                licenseInfoFromKey.InstanceName != Info.InstanceName ||
                licenseInfoFromKey.ExpirationDate.Date != Info.ExpirationDate.Date ||
                licenseInfoFromKey.NumberOfDatabases != Info.NumberOfDatabases ||
                licenseInfoFromKey.FeatureList != Info.FeatureList)
            {
                retVal = LicenseLibRetVal.LicenseKeyInvalid;
            }
            return retVal;
        }
        
        /// <summary>
        /// Each call decrypts the key and overwrites licenseInfoFromKey as a side effect; on a
        /// mismatch both versions are printed so they can be compared.
        /// </summary>
        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();
            if (CheckKeyValidity() == LicenseLibRetVal.Ok)
            {
                retVal.Append("      CheckKeyValidity() == LicenseLibRetVal.Ok");
                retVal.Append(Environment.NewLine);
                retVal.AppendFormat("      LicenseInfo: {0}{1}", Environment.NewLine, licenseInfoFromKey.ToString());
            }
            else
            {
                retVal.Append("      CheckKeyValidity() != LicenseLibRetVal.Ok");
                retVal.Append(Environment.NewLine);
                retVal.AppendFormat("      LicenseInfo from Key: {0}{1}", Environment.NewLine, licenseInfoFromKey.ToString());
                retVal.Append(Environment.NewLine);
                retVal.AppendFormat("      LicenseInfo from Info: {0}{1}", Environment.NewLine, this.Info.ToString());
            }
            return retVal.ToString();
        }

        #endregion
    }
}
