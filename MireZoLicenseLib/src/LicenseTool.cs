/*
 * Static helpers that save licenses to a file, produce a license's key, look up instance and
 * database limits, and decide whether a license is active. The single-license and list
 * CreateLicense overloads both pass their input to the array overload. That overload collects the
 * licenses into a LicenseSet and saves it to the given path. The name-based GetMaxDatabasesAllowed
 * fetches the license from LicenseMngr and checks GetLicenseState before reading the database
 * count, so an expired or absent license yields the none constant. LicenseLibRetValueToString maps
 * result codes to messages.
 */
namespace MireZo.LicenseLib {
    using log4net;
    using MireZo.CommonLib.Enums;
    using System.Collections.Generic;
    using System;

    public class LicenseTool {
        /// <summary>
        /// Adds the licenses to a new LicenseSet in array order and saves it to licenseFilePath.
        /// The result is Ok whenever Save returns normally, so failures surface only as exceptions.
        /// A null array throws at the foreach before anything is saved.
        /// </summary>
        public static LicenseLibRetVal CreateLicense(
            ILog _log,
            string userIdEncrypted,
            string userPwdEncrypted,
            SPLicense[] licenses,
            string licenseFilePath) {

            LicenseLibRetVal ret = LicenseLibRetVal.Ok;
            LicenseSet licenseSet = new LicenseSet();
            foreach (SPLicense license in licenses) {
                licenseSet.licenses.Add(license);
            }
            licenseSet.Save(licenseFilePath);

            return ret;
        }

        /// <summary>
        /// Wraps the one license in a one-element array so that the array overload does the saving.
        /// </summary>
        public static LicenseLibRetVal CreateLicense(
            ILog _log,
            string userIdEncrypted,
            string userPwdEncrypted,
            SPLicense license,
            string licenseFilePath) {
            SPLicense[] licenses = { license };
            return CreateLicense(_log, userIdEncrypted, userPwdEncrypted, licenses, licenseFilePath);
        }

        /// <summary>
        /// Copies the list to an array first; a null list throws at ToArray before any file is
        /// written.
        /// </summary>
        public static LicenseLibRetVal CreateLicense(
            ILog _log,
            string userIdEncrypted,
            string userPwdEncrypted,
            List<SPLicense> licenses,
            string licenseFilePath) {
            return CreateLicense(_log, userIdEncrypted, userPwdEncrypted, licenses.ToArray(), licenseFilePath);
        }

        /// <summary>
        /// Hands back the license's Key through licenseKey. The result is Ok unless InfoToKey
        /// throws.
        /// </summary>
        public static LicenseLibRetVal CreateLicenseKey(
            ILog _log,
            string userIdEncrypted,
            string userPwdEncrypted,
            SPLicense license,
            out string licenseKey) {
            LicenseLibRetVal ret = LicenseLibRetVal.Ok;

            // Order matters: Key is read only after InfoToKey has run on this same object, so the
            // caller receives Key as InfoToKey leaves it.
            license.InfoToKey();
            licenseKey = license.Key;

            return ret;
        }

        /// <summary>
        /// Maps an installation type to its instance cap from ConstNum.
        /// </summary>
        public static int
        GetMaxInstancesAllowed(
            InstallationType installation_type) {
            int lic_allowed = 0;
            switch (installation_type) {
                case InstallationType.Standard:
                    lic_allowed = ConstNum.MAXINSTANCES_AVAILABLE_STANDARD;
                    break;

                case InstallationType.Enterprise:
                    lic_allowed = ConstNum.MAXINSTANCES_AVAILABLE_ENTERPRISE;
                    break;

                case InstallationType.Wan:
                    lic_allowed = ConstNum.MAXINSTANCES_AVAILABLE_WAN;
                    break;

                // Any value other than Standard, Enterprise or Wan lands here, including numbers
                // cast to InstallationType that match no member.
                default:
                    lic_allowed = ConstNum.MAXINSTANCES_AVAILABLE_UNKNOWN;
                    break;
            }

            return lic_allowed;
        }

        /// <summary>
        /// Returns the license's NumberOfDatabases only when GetLicenseState reports Active;
        /// otherwise it returns the none constant.
        /// </summary>
        public static int
        GetMaxDatabasesAllowed(
            ILog logger,
            string instance_name) {

            // A null result from GetLicense counts as Expired in GetLicenseState, so it reaches
            // the fallback instead of dereferencing Info.
            SPLicense lic = LicenseMngr.GetLicense(logger, instance_name);
            if (GetLicenseState(lic) == InstanceLicenseStatus.Active) {
                return GetMaxDatabasesAllowed(lic);
            }

            return ConstNum.MAXDATABASES_ALLOWED_NONE;
        }

        /// <summary>
        /// Reads NumberOfDatabases with no expiry check; unlike the name-based overload, a null
        /// license throws here.
        /// </summary>
        public static int
        GetMaxDatabasesAllowed(
           SPLicense license) {

            return license.Info.NumberOfDatabases;
        }

        /// <summary>
        /// Returns FeatureList as stored, with no state check; a null license throws.
        /// </summary>
        public static string
        getFeatureList(
            SPLicense license) {

            return license.Info.FeatureList;
        }

        /// <summary>
        /// Compares calendar dates only, using local time from DateTime.Now, so a license stays
        /// Active through its whole expiry day. Example: with expiry on day D, a check on day D at
        /// 23:59 compares D &gt;= D and gives Active, while a check on day D+1 gives Expired.
        /// </summary>
        public static InstanceLicenseStatus
        GetLicenseState(
            SPLicense license) {

            // Unknown is only the starting value; every branch below overwrites it, so callers
            // never receive Unknown.
            InstanceLicenseStatus state = InstanceLicenseStatus.Unknown;
            if (license != null) {
                if (license.Info.ExpirationDate.Date >= DateTime.Now.Date) {
                    state = InstanceLicenseStatus.Active;
                } else {
                    state = InstanceLicenseStatus.Expired;
                }
            } else {
                // A missing license is reported as Expired rather than Unknown, so
                // GetMaxDatabasesAllowed treats it like a lapsed one.
                state = InstanceLicenseStatus.Expired;
            }

            return state;
        }

        /// <summary>
        /// Turns a result code into a user-facing message, with one case for each defined code.
        /// </summary>
        public static string
        LicenseLibRetValueToString(
            LicenseLibRetVal val) {
            string res_string = string.Empty;

            switch (val) {
                case LicenseLibRetVal.Ok:
                    res_string = "Ok";
                    break;

                case LicenseLibRetVal.LicenseKeyDamaged:
                    res_string = "License Key was Damaged";
                    break;

                case LicenseLibRetVal.LicenseKeyInvalid:
                    res_string = "License Key is Invalid";
                    break;

                case LicenseLibRetVal.InitLicenseMngrFailed:
                    res_string = "License Manager initialization failed";
                    break;

                case LicenseLibRetVal.InstallationTypeMismatch:
                    res_string = "Installation Type mismatch";
                    break;

                case LicenseLibRetVal.GetInstanceNameFromDbFailed:
                    res_string = "Couldn't get Instance Name from DB";
                    break;

                case LicenseLibRetVal.InstallationTypeUnknown:
                    res_string = "Installation Type is unknown";
                    break;

                case LicenseLibRetVal.MaximumAllowedInstancesExceeded:
                    res_string = "Maximum Allowed Instances Exceeded";
                    break;

                case LicenseLibRetVal.InstanceAlreadyExists:
                    res_string = "Instance Already Exists";
                    break;

                case LicenseLibRetVal.LicenseInfoGetFailed:
                    res_string = "Couldn't get License Info";
                    break;

                case LicenseLibRetVal.LicenseKeyMissing:
                    res_string = "License Key is missing";
                    break;

                case LicenseLibRetVal.LicenseUpdateFailedExecuteNonQuery:
                    res_string = "License Update failed with DB exception";
                    break;

                case LicenseLibRetVal.LicenseUpdateFailedException:
                    res_string = "License Update failed with exception";
                    break;

                case LicenseLibRetVal.InstancehealthUpdateFailed:
                    res_string = "Update Instance State failed";
                    break;

                case LicenseLibRetVal.InstanceHealthUpdateFailedException:
                    res_string = "Update Instance State failed with exception";
                    break;

                case LicenseLibRetVal.GetLicenseFailedException:
                    res_string = "Couldn't get License Info, exception happened";
                    break;

                case LicenseLibRetVal.TrialLicenseAlreadyInstalled:
                    res_string = "A trial license is already installed.  Contact sales@vendor.example for additional licenses.";
                    break;

                // Reached only by values outside the defined codes. Enum.ToString then yields the
                // number as text; for example, (LicenseLibRetVal)42 gives "42".
                default:
                    res_string = val.ToString();
                    break;
            }

            return res_string;
        }
    }
}
