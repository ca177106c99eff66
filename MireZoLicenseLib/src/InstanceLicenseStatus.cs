/*
 * License states; GetLicenseState starts at Unknown but returns only Active or Expired.
 */
namespace MireZo.LicenseLib {
    public enum InstanceLicenseStatus {
        Unknown,
        Active,
        Expired
    }
}
