/*
 * Checks that this assembly and the host executable carry Authenticode signatures from a pinned
 * signing certificate. Evaluate gathers the files and the pins read from assembly metadata, then
 * Check runs WinVerifyTrust through VerifySignature for each file and compares the signer's
 * SHA-256 thumbprint from SigningThumbprint against the pins. The result is computed on first read
 * of Current and cached for the process.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Service.Billing;

public static class BuildIntegrity
{
  public const string MetadataKey = "CodeSigningThumbprints";
  /// <summary>
  /// Check accepts these WinVerifyTrust results as well as zero, so a chain ending at an untrusted
  /// root still reaches the thumbprint comparison.
  /// </summary>
  const uint UntrustedRoot = 2148204809U;
  const uint ChainingError = 2148204810U;

  [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true)]
  [return: MarshalAs(UnmanagedType.I4)]
  static extern int WinVerifyTrust(
    IntPtr window,
    ref Guid action,
    ref TrustData data);

  /// <summary>
  /// Verifies the assembly's own path when it has one, plus the process executable unless it is the
  /// same path compared case-insensitively.
  /// </summary>
  static IntegrityResult Evaluate()
  {
    Assembly assembly = typeof(BuildIntegrity).Assembly;
    IReadOnlyList<string> pins = ReadPins(assembly);
    List<string> files = new List<string>();
    if (!string.IsNullOrEmpty(assembly.Location))
      files.Add(assembly.Location);
    string processPath = Environment.ProcessPath;
    if (processPath != null && !files.Contains(processPath, StringComparer.OrdinalIgnoreCase))
      files.Add(processPath);
    return Check((IEnumerable<string>) files, pins);
  }

  /// <summary>
  /// Splits on semicolons, commas and spaces, drops blanks and uppercases, so "ab12, CD34;" gives
  /// AB12 and CD34; a missing attribute yields an empty list.
  /// </summary>
  public static IReadOnlyList<string> ReadPins(Assembly assembly)
  {
    return (IReadOnlyList<string>) (((IEnumerable<AssemblyMetadataAttribute>) assembly.GetCustomAttributes<AssemblyMetadataAttribute>()).FirstOrDefault<AssemblyMetadataAttribute>((Func<AssemblyMetadataAttribute, bool>) (attribute => attribute.Key == "CodeSigningThumbprints"))?.Value ?? "").Split(new char[3]
    {
      ';',
      ',',
      ' '
    }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select<string, string>((Func<string, string>) (pin => pin.ToUpperInvariant())).ToArray<string>();
  }

  public static IntegrityResult Check(IEnumerable<string> files, IReadOnlyList<string> pins)
  {
    // No pins turns the check off rather than failing it.
    if (pins.Count == 0)
      return new IntegrityResult(IntegrityState.NotEnforced, "Integrity pins are not embedded in this build.");
    // Stops at the first failing file; with pins but no files the result is Intact.
    foreach (string file in files)
    {
      try
      {
        uint status = BuildIntegrity.VerifySignature(file);
        if (status != 0U && status != UntrustedRoot && status != ChainingError)
          return new IntegrityResult(IntegrityState.Tampered, $"{Path.GetFileName(file)} failed its signature check (0x{status:X8}).");
        string thumbprint = BuildIntegrity.SigningThumbprint(file);
        // Both pins and thumbprints are uppercased, so the ordinal match ignores the hex case used
        // in metadata.
        if (thumbprint == null || !pins.Contains<string>(thumbprint, (IEqualityComparer<string>) StringComparer.Ordinal))
          return new IntegrityResult(IntegrityState.Tampered, Path.GetFileName(file) + " is signed by a key this build does not trust.");
      }
      catch (Exception ex)
      {
        // Any exception, such as reading a file that has no embedded signature, counts as
        // tampering and reports only the exception type.
        return new IntegrityResult(IntegrityState.Tampered, Path.GetFileName(file) + " could not be verified: " + ex.GetType().Name);
      }
    }
    return new IntegrityResult(IntegrityState.Intact, "Code signatures verified against the pinned signing thumbprints.");
  }

  static string SigningThumbprint(string file)
  {
    using (X509Certificate signer = X509Certificate.CreateFromSignedFile(file))
    {
      using (X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(signer.GetRawCertData()))
        return certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256).ToUpperInvariant();
    }
  }

  /// <summary>
  /// Returns WinVerifyTrust's raw result for one file, where zero means the signature verified.
  /// </summary>
  static uint VerifySignature(string file)
  {
    BuildIntegrity.TrustFileInfo structure = new BuildIntegrity.TrustFileInfo()
    {
      Size = (uint) Marshal.SizeOf<BuildIntegrity.TrustFileInfo>(),
      FilePath = file
    };
    // TrustData refers to the file descriptor by pointer, so it is marshaled into unmanaged memory
    // that is freed only after the call returns.
    IntPtr num = Marshal.AllocHGlobal(Marshal.SizeOf<BuildIntegrity.TrustFileInfo>());
    try
    {
      Marshal.StructureToPtr<BuildIntegrity.TrustFileInfo>(structure, num, false);
      BuildIntegrity.TrustData data = new BuildIntegrity.TrustData()
      {
        Size = (uint) Marshal.SizeOf<BuildIntegrity.TrustData>(),
        UiChoice = 2U,
        RevocationChecks = 0U,
        UnionChoice = 1U,
        File = num,
        StateAction = 0U,
        ProviderFlags = 4096U
      };
      Guid action = BuildIntegrity.GenericVerifyV2;
      return (uint) BuildIntegrity.WinVerifyTrust(nint.Zero, ref action, ref data);
    }
    finally
    {
      Marshal.FreeHGlobal(num);
    }
  }

  static readonly Guid GenericVerifyV2 = new Guid("{00AAC56B-CD44-11D0-8CC2-00C04FC295EE}");
  /// <summary>
  /// Lazy runs Evaluate at most once and keeps its result, message included, for the process
  /// lifetime.
  /// </summary>
  static readonly Lazy<IntegrityResult> current = new Lazy<IntegrityResult>(new Func<IntegrityResult>(BuildIntegrity.Evaluate));
  public static IntegrityResult Current => BuildIntegrity.current.Value;

  /// <summary>
  /// Field order and types mirror the native structure, and Size is set to the marshaled size
  /// before the call.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct TrustFileInfo
  {
    public uint Size;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string FilePath;
    public IntPtr FileHandle;
    public IntPtr KnownSubject;
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct TrustData
  {
    public uint Size;
    public IntPtr PolicyCallbackData;
    public IntPtr SipClientData;
    public uint UiChoice;
    public uint RevocationChecks;
    public uint UnionChoice;
    public IntPtr File;
    public uint StateAction;
    public IntPtr StateData;
    public IntPtr UrlReference;
    public uint ProviderFlags;
    public uint UiContext;
    public IntPtr SignatureSettings;
  }
}
