namespace MireZo.CommonLib.Enums
{
    /// <summary>
    /// Trial is 0: the license row stores the type as its number.
    /// </summary>
    public enum LicenseType
    {
        Trial = 0,
        None = 1
    }

    /// <summary>
    /// License keys carry the names, so names must not change.
    /// </summary>
    public enum InstallationType
    {
        Default,
        Unknown,
        Standard,
        Enterprise,
        Wan
    }

    public enum EncryptionType
    {
        Rijndael
    }
}
