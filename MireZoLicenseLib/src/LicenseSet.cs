/*
 * Holds a list of SPLicense objects and reads and writes them as one XML document, with a License
 * element for each entry. Save first regenerates each license's encrypted Key from its Info and
 * then serializes. LoadReal deserializes and then rebuilds each Info from its Key, so fields that
 * XML skips come back from the key; Load only deserializes. The License property and the licenses
 * field share one list, and XmlSerializer works through the property.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Collections.Generic;

namespace MireZo.LicenseLib
{
    [Serializable]
    [XmlRoot("MireZo")]
    [XmlInclude(typeof(SPLicense))]

    // Container for licensese
    public class LicenseSet
    {
        // Properties ...
        [XmlArray("LicenseSet")]
        [XmlArrayItem("License")]
        public SPLicense[] License 
        {
            get
            {
                // Returns a fresh copy on each call, so changing the array does not change the
                // set; add to licenses instead.
                return licenses.ToArray();
            }
            set
            {
                // Replaces the whole content; XmlSerializer assigns the deserialized array here,
                // and that is how a loaded file fills licenses. A null value throws in AddRange.
                licenses.Clear();
                licenses.AddRange(value);
            }
        }
        // Attributes
        [XmlIgnore]
        public List<SPLicense> licenses = new List<SPLicense>();

        // Methods ...
        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();
            int i = 0;
            // A newline goes between items but not after the last one; two items give item#0, a
            // newline, then item#1.
            foreach (SPLicense license in License)
            {
                retVal.AppendFormat("    item#{0}: {1}", i, license.ToString());
                i++;
                if (i < License.Length)
                    retVal.Append(Environment.NewLine);
            }
            return retVal.ToString();
        }

        // Save set of licenses to file
        public void Save(string xmlFile)
        {
            // trick: before serialization - generate key
            foreach (SPLicense license in licenses) 
            {
                // The key has to be refreshed first because Company, Issuer and IssuingDate are
                // ignored by XML and reach the file only inside Key.
                license.InfoToKey();
            } 
            TextWriter tw = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(this.GetType());
                // Passing false overwrites any existing file; the finally block closes the writer
                // even when serialization throws.
                tw = new StreamWriter(xmlFile, false, System.Text.Encoding.UTF8);
                serializer.Serialize(tw, this);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (tw != null)
                    tw.Close();
            }
        }

        public static void Load(string xmlFile, ref LicenseSet licenseSet)
        {
            // The reader is created outside the try, so a failure here propagates before the
            // finally block is reached.
            XmlTextReader reader = new XmlTextReader(xmlFile);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseSet));
                reader.Normalization = false; 
                // Prohibit makes the reader throw when the file contains a DTD instead of
                // processing it.
                reader.DtdProcessing = DtdProcessing.Prohibit;
                // The ref argument is replaced with a new object rather than filled in; the
                // XmlIgnore fields of each Info keep their constructor defaults.
                licenseSet = (LicenseSet)serializer.Deserialize(reader);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }
        
        // Load set of licenses and generate licensing info from keys
        public static void LoadReal(string xmlFile, ref LicenseSet licenseSet)
        {
            XmlTextReader reader = new XmlTextReader(xmlFile);
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LicenseSet));
                reader.Normalization = false;
                reader.DtdProcessing = DtdProcessing.Prohibit;
                licenseSet = (LicenseSet)serializer.Deserialize(reader);
                // generate infos from keys ...
                foreach (SPLicense license in licenseSet.licenses) 
                {
                    // GetFromKey's status is discarded, so a license with a damaged key stays in
                    // the set with a partly updated Info.
                    license.GetFromKey();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }
    }
}
