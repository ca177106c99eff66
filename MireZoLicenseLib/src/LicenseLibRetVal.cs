/*
 * Result codes of the license library, with explicit numbers from 0 to 16 that do not depend on
 * member order. LicenseTool.LicenseLibRetValueToString has a message for each code, while
 * ResultTranslator describes only the first six.
 */
namespace MireZo.LicenseLib {
    public enum LicenseLibRetVal
    {
        Ok                  = 0,
        LicenseKeyDamaged   = 1,
        LicenseKeyInvalid   = 2,
        InitLicenseMngrFailed = 3,
        InstallationTypeMismatch = 4,
        GetInstanceNameFromDbFailed = 5,
        InstallationTypeUnknown = 6,
        MaximumAllowedInstancesExceeded = 7,
        InstanceAlreadyExists = 8,
        LicenseInfoGetFailed = 9,
        LicenseKeyMissing   = 10,
        LicenseUpdateFailedExecuteNonQuery  = 11,
        LicenseUpdateFailedException        = 12,
        InstancehealthUpdateFailed          = 13,
        InstanceHealthUpdateFailedException = 14,
        GetLicenseFailedException   = 15,
        TrialLicenseAlreadyInstalled = 16
    }
}
