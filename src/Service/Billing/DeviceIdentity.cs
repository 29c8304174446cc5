using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Service.Billing;

/// <summary>
/// A stable identifier for this machine, stored on the row so one account's
/// usage can be read across more than one device.
///
/// Two sources, in preference order. The Windows MachineGuid survives a
/// computer rename and is read from HKLM.
///
/// The fallback derives from the machine name and the system volume's label.
/// It is weaker (rename changes it) but never unavailable.
/// </summary>
public static class DeviceIdentity
{
    private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidValue = "MachineGuid";

    /// <summary>
    /// Computed once per process. Later calls return the same string even if the machine name or
    /// volume label changes.
    /// </summary>
    private static readonly Lazy<string> cached = new(Compute, isThreadSafe: true);

    public static string Get() => cached.Value;

    /// <summary>
    /// Hash rather than publish the raw GUID - it is a machine-wide
    /// identifier that other software on the box can already read, and the
    /// server only ever needs to group rows by it.
    ///
    /// The namespace prefix keeps this value apart from other SHA-256 values
    /// computed from the same input.
    /// </summary>
    private static string Compute()
    {
        // A null or missing MachineGuid falls through to the fingerprint, so there is always some
        // input to hash.
        string raw = ReadMachineGuid() ?? MachineFingerprint();
        var bytes = SHA256.HashData(
            Encoding.UTF8.GetBytes($"{BrandConstants.DeviceIdNamespace}{raw}"));
        // Only the first 8 of the 32 hash bytes are kept, giving 16 hex characters.
        string hex = Convert.ToHexString(bytes.AsSpan(0, 8));
        // The 16 characters are split into four groups of four, for example ABCD-EF01-2345-6789.
        return string.Join('-', Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // Opens the 64-bit view so a 32-bit process reads the same key and does not get a
            // redirected one.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hive.OpenSubKey(CryptographyKey);
            return key?.GetValue(MachineGuidValue) as string;
        }
        catch (Exception)
        {
            // The fallback exists so device id remains a free, non-fatal field.
            return null;
        }
    }

    private static string MachineFingerprint()
    {
        try
        {
            // If the system directory has no root, the branded default drive is used instead.
            string systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? BrandConstants.DeviceFallbackSystemDrive;
            return Environment.MachineName + BrandConstants.DeviceFingerprintSeparator + new DriveInfo(systemDrive).VolumeLabel;
        }
        catch (Exception)
        {
            // Falls back to the machine name alone when the volume label cannot be read.
            return Environment.MachineName;
        }
    }
}
