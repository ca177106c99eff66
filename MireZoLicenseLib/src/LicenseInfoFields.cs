/*
 * Names the fields of a license's information, from identity and installation scope through to
 * issuer and issuing date.
 */
namespace MireZo.LicenseLib {
    public enum LicenseInfoFields
    {
        GUID,
        LicenseType,
        InstallationType,
        InstanceName,
        ExpirationDate,
        NumberOfDatabases,
        FeaturesList,
        Company,
        Issuer,
        IssuingDate
    }
}
