namespace Service.Billing;

/// <summary>
/// The product's fixed strings in what identifies this machine. Changing one changes the device id
/// every entitlement token is bound to.
/// </summary>
public static class BrandConstants
{
    /// <summary>Hashed in front of the machine's own id.</summary>
    public const string DeviceIdNamespace = "TetherNode/device/";

    /// <summary>The system drive assumed when Windows reports none.</summary>
    public const string DeviceFallbackSystemDrive = @"C:\";

    /// <summary>Stands between the machine name and the volume label in the fallback id.</summary>
    public const string DeviceFingerprintSeparator = "|";
}
