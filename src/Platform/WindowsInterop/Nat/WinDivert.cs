/*
 * Loads the WinDivert DLL from an explicit list of directories, once and under a lock, and caches
 * either the bound entry points or the failure message. Open uses that binding to return a
 * DivertHandle. The handle offers single-packet receive and send through managed arrays, and
 * batched RecvEx and SendEx through the pinned buffers of a PacketBatch. A typical sequence is
 * Open, TuneQueues, then receive, rewrite, checksum and send; Shutdown unblocks a pending receive,
 * and Dispose closes the handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// Direct P/Invoke binding for WinDivert 2.x, bound at runtime from an
/// exact file rather than a bare name in the OS search order.
///
/// <para>The app owns exactly one WinDivert location: the directory
/// it ships in, with the TETHERNODE_WINDIVERT variable as the single
/// explicit override.</para>
/// </summary>
public static class WinDivert
{
  #region Native

  private const string DllName = "WinDivert.dll";

  // The driver file must sit beside the DLL; its absence is reported
  // before any load is attempted.
  private const string DriverName = "WinDivert64.sys";

  /// <summary>
  /// Overrides the WinDivert install directory when set; it is probed
  /// before the application directory.
  /// </summary>
  private const string PathOverrideVariable = "TETHERNODE_WINDIVERT";

  /// <summary>
  /// Gate serializes loading. loaded and loadFailure cache the first outcome, so later calls return
  /// it without probing the disk again.
  /// </summary>
  private static readonly Object Gate = new();
  private static Api? loaded;
  private static String? loadFailure;

  /// <summary>
  /// Upper bound on packets per batched receive or send.
  /// </summary>
  public const Int32 MaxBatch = 255;
  /// <summary>
  /// These are the parameter identifiers passed to WinDivertSetParam.
  /// </summary>
  public const Int32 ParamQueueLength = 0;
  public const Int32 ParamQueueTime = 1;
  public const Int32 ParamQueueSize = 2;
  public const UInt64 MaxQueueLength = 16384;
  public const UInt64 MaxQueueSize = 33554432;
  public const UInt64 PreferredQueueLength = 4096;
  /// <summary>
  /// A quarter of the maximum, 8388608 bytes.
  /// </summary>
  public const UInt64 PreferredQueueSize = MaxQueueSize / 4;
  public const UInt64 MinQueueTime = 100;
  public const UInt64 PreferredQueueTime = 100;

  /// <summary>
  /// Forces the one-time load, so a missing DLL, driver or export surfaces as a message before any
  /// handle is opened.
  /// </summary>
  public static Boolean TryPreflight(out String error) => TryLoad(out error) is not null;

  /// <summary>
  /// The order is the override, then the windivert subdirectory, then the base directory, and
  /// TryLoad uses the first directory that has the DLL. Blank values are skipped, so the list can
  /// be empty.
  /// </summary>
  internal static IReadOnlyList<String> SearchPaths()
  {
    var paths = new List<String>();

    if (Environment.GetEnvironmentVariable(PathOverrideVariable) is { } overridden &&
      !String.IsNullOrWhiteSpace(overridden))
    {
      paths.Add(overridden);
    }

    // The product directory and its "windivert" subdirectory.
    if (AppContext.BaseDirectory is { } app && !String.IsNullOrWhiteSpace(app))
    {
      paths.Add(Path.Combine(app, "windivert"));
      paths.Add(app);
    }

    return paths;
  }

  private static Api? TryLoad(out String error)
  {
    lock (Gate)
    {
      if (loaded is not null)
      {
        // On success, error carries nothing; callers read it only when the result is null.
        error = null!;
        return loaded;
      }
      if (loadFailure is not null)
      {
        error = loadFailure;
        return null;
      }

      var searched = new List<String>();

      foreach (var directory in SearchPaths())
      {
        var candidate = Path.Combine(directory, DllName);

        if (!File.Exists(candidate))
        {
          searched.Add(candidate);
          continue;
        }

        // The DLL installs the kernel driver from its own directory, so
        // the driver file has to sit beside it.
        if (!File.Exists(Path.Combine(directory, DriverName)))
        {
          // A DLL without its driver ends the search instead of trying later directories, and the
          // failure is cached.
          loadFailure = $"{candidate} exists but {DriverName} is missing " +
            "beside it; the DLL installs the driver from its own directory.";
          error = loadFailure;
          return null;
        }

        try
        {
          // Both a failed load and a missing export land in the catch below, because Resolve
          // throws when an entry point is absent.
          loaded = Bind(NativeLibrary.Load(candidate));
          error = null!;
          return loaded;
        }
        catch (Exception ex)
        {
          loadFailure = $"Loading {candidate} failed: {ex.Message}";
          error = loadFailure;
          return null;
        }
      }

      loadFailure = $"{DllName} not found (looked in: {String.Join(", ", searched)}). " +
        $"Set {PathOverrideVariable} to its directory.";
      error = loadFailure;
      return null;
    }
  }

  /// <summary>
  /// SetLastError lets Open read the Win32 error afterwards, and Ansi marshals the filter as a
  /// narrow string.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi, SetLastError = true)]
  internal delegate IntPtr OpenDelegate(
    String filter,
    Int32 layer,
    Int16 priority,
    UInt64 flags);

  /// <summary>
  /// For the array-based delegates, the marshaller handles the managed arrays for each call. The
  /// pointer-based delegates below expect memory that is already pinned, such as a PacketBatch.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 RecvDelegate(
    IntPtr handle,
    Byte[] packet,
    UInt32 packetLength,
    out UInt32 readLength,
    Byte[]? address);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 SendDelegate(
    IntPtr handle,
    Byte[] packet,
    UInt32 packetLength,
    out UInt32 sentLength,
    Byte[]? address);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 ShutdownDelegate(IntPtr handle, Int32 how);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 CloseDelegate(IntPtr handle);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 CalcChecksumsDelegate(
    Byte[] packet,
    UInt32 packetLength,
    Byte[]? address,
    UInt64 flags);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 CalcChecksumsPtrDelegate(
    IntPtr packet,
    UInt32 packetLength,
    IntPtr address,
    UInt64 flags);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 SetParamDelegate(IntPtr handle, Int32 param, UInt64 value);

  /// <summary>
  /// addressLength works both ways: the caller passes the bytes available, and the driver writes
  /// back the bytes of address data it filled.
  /// </summary>
  [UnmanagedFunctionPointer(
    CallingConvention.StdCall,
    SetLastError = true)]
  internal delegate Int32 RecvExDelegate(
    IntPtr handle,
    IntPtr packet,
    UInt32 packetLength,
    out UInt32 readLength,
    UInt64 flags,
    IntPtr address,
    ref UInt32 addressLength,
    IntPtr overlapped);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  internal delegate Int32 SendExDelegate(
    IntPtr handle,
    IntPtr packet,
    UInt32 packetLength,
    out UInt32 sentLength,
    UInt64 flags,
    IntPtr address,
    UInt32 addressLength,
    IntPtr overlapped);

  internal sealed record Api(
    OpenDelegate Open,
    RecvDelegate Recv,
    SendDelegate Send,
    ShutdownDelegate Shutdown,
    CloseDelegate Close,
    CalcChecksumsDelegate CalcChecksums,
    SetParamDelegate SetParam,
    RecvExDelegate RecvEx,
    SendExDelegate SendEx,
    CalcChecksumsPtrDelegate CalcChecksumsPtr);

  private static Api Bind(IntPtr module)
  {
    // The checksum helper export is bound twice: once with array parameters, and once with raw
    // pointers for batch slots.
    return new Api(
      Resolve<OpenDelegate>(module, "WinDivertOpen"),
      Resolve<RecvDelegate>(module, "WinDivertRecv"),
      Resolve<SendDelegate>(module, "WinDivertSend"),
      Resolve<ShutdownDelegate>(module, "WinDivertShutdown"),
      Resolve<CloseDelegate>(module, "WinDivertClose"),
      Resolve<CalcChecksumsDelegate>(module, "WinDivertHelperCalcChecksums"),
      Resolve<SetParamDelegate>(module, "WinDivertSetParam"),
      Resolve<RecvExDelegate>(module, "WinDivertRecvEx"),
      Resolve<SendExDelegate>(module, "WinDivertSendEx"),
      Resolve<CalcChecksumsPtrDelegate>(module, "WinDivertHelperCalcChecksums"));
  }

  private static T Resolve<T>(IntPtr module, String name)
    where T : Delegate
  {
    if (!NativeLibrary.TryGetExport(module, name, out var export))
    {
      throw new InvalidOperationException(
        $"{name} is missing from {DllName}.");
    }

    return Marshal.GetDelegateForFunctionPointer<T>(export);
  }

  #endregion

  #region Operations

  /// <summary>
  /// Returns false both when WinDivert cannot be loaded and when the helper reports failure; no
  /// handle is needed.
  /// </summary>
  public static Boolean TryCalcChecksums(
    Byte[] packet,
    Int32 length,
    Byte[]? address)
  {
    var api = TryLoad(out _);
    return api is not null &&
      api.CalcChecksums(packet, (UInt32)length, address, 0) != 0;
  }

  public static DivertHandle Open(
    String filter,
    Int32 layer,
    Int16 priority,
    UInt64 flags = 0)
  {
    var api = TryLoad(out var error) ??
      throw new InvalidOperationException(
        error ?? "WinDivert is unavailable.");
    var handle = api.Open(filter, layer, priority, flags);

    // Both a null handle and INVALID_HANDLE_VALUE (-1) mean that the open failed.
    if (handle == IntPtr.Zero || handle == new IntPtr(-1))
    {
      var code = Marshal.GetLastWin32Error();
      var reason = code switch
      {
        5 => "Access denied opening WinDivert. TetherNode " +
          "must run elevated.",
        2 => "The WinDivert driver files are missing or unsigned.",
        87 => $"WinDivert rejected the filter `{filter}`.",
        _ => $"WinDivertOpen failed (Win32 error {code}) " +
          $"for filter `{filter}`."
      };

      throw new InvalidOperationException(reason);
    }

    return new DivertHandle(handle, api);
  }

  public sealed class DivertHandle : IDisposable
  {
    private readonly Api api;
    /// <summary>
    /// handle becomes zero in Dispose, which makes a second Dispose and any later Shutdown do
    /// nothing.
    /// </summary>
    private IntPtr handle;

    internal DivertHandle(IntPtr handle, Api api)
    {
      this.handle = handle;
      this.api = api;
    }

    public Boolean TryReceive(
      Byte[] packet,
      Byte[] address,
      out Int32 length)
    {
      var received = api.Recv(
        handle,
        packet,
        (UInt32)packet.Length,
        out var readLength,
        address);
      // length is meaningful only when the call returns true.
      length = (Int32)readLength;

      return received != 0;
    }

    public Boolean TrySend(Byte[] packet, Int32 length, Byte[] address)
    {
      return api.Send(
        handle,
        packet,
        (UInt32)length,
        out _,
        address) != 0;
    }

    /// <summary>
    /// Recomputes the IP/TCP/UDP checksums of a packet before it is
    /// injected.
    /// </summary>
    public void CalcChecksums(Byte[] packet, Int32 length, Byte[] address)
    {
      api.CalcChecksums(packet, (UInt32)length, address, 0);
    }

    /// <summary>
    /// WinDivertSetParam: asks the driver to change one of its queue
    /// parameters.
    /// </summary>
    public Boolean TrySetParam(Int32 param, UInt64 value)
    {
      return api.SetParam(handle, param, value) != 0;
    }

    public Int32 LastReceiveError { get; private set; }

    public Boolean TryReceiveBatch(PacketBatch batch)
    {
      // The whole address table is offered, for example 255 × 80 = 20400 bytes. RecvEx overwrites
      // addressBytes with the bytes it filled, which is then divided back into a slot count.
      var addressBytes = (UInt32)(batch.Capacity *
        WinDivertAddress.NativeBytes);
      UInt32 packetBytes;
      var ok = api.RecvEx(
          handle,
          batch.PacketPointer,
          (UInt32)batch.PacketBytes,
          out packetBytes,
          0,
          batch.AddressPointer,
          ref addressBytes,
          IntPtr.Zero) != 0;
      if (!ok)
      {
        // The error is read right after RecvEx, and Clear leaves the batch empty so callers see no
        // packets.
        LastReceiveError = Marshal.GetLastWin32Error();
        batch.Clear();
        return false;
      }

      // SetReceived uses the address count only as an upper bound and derives the slots from the
      // IP length fields.
      batch.SetReceived(
        (Int32)packetBytes,
        (Int32)(addressBytes / WinDivertAddress.NativeBytes));
      return true;
    }

    public Int32 TrySendBatch(PacketBatch batch)
    {
      if (batch.Count == 0) return 0;

      // The native ABI reads each address slot as WINDIVERT_ADDRESS
      // (NativeBytes each).
      uint nativeAddresses = (uint)(batch.Count * WinDivertAddress.NativeBytes);
      if (api.SendEx(
          handle,
          batch.PacketPointer,
          (UInt32)batch.UsedBytes,
          out _,
          0,
          batch.AddressPointer,
          nativeAddresses,
          IntPtr.Zero) != 0)
      {
        return batch.Count;
      }

      // If the batched send fails, each slot is sent alone, with one yield and one retry on
      // failure; the result counts the slots that succeeded.
      var delivered = 0;
      for (var i = 0; i < batch.Count; i++)
      {
        if (TrySendSlot(batch, i)) delivered++;
        else
        {
          Thread.Yield();
          if (TrySendSlot(batch, i)) delivered++;
        }
      }
      return delivered;
    }

    /// <summary>
    /// Relies on the offset and length that SetReceived or TryAppend stored, so index must be below
    /// Count.
    /// </summary>
    public Boolean TrySendSlot(PacketBatch batch, Int32 index)
    {
      return api.SendEx(
          handle,
          batch.PacketPointerAt(index),
          (UInt32)batch.LengthAt(index),
          out _,
          0,
          batch.AddressPointerAt(index),
          WinDivertAddress.NativeBytes,
          IntPtr.Zero) != 0;
    }

    /// <summary>
    /// Computes the checksums in place inside the pinned batch buffer and ignores the result.
    /// </summary>
    public void CalcChecksumsSlot(PacketBatch batch, Int32 index)
    {
      api.CalcChecksumsPtr(batch.PacketPointerAt(index), (UInt32)batch.LengthAt(index), batch.AddressPointerAt(index), 0);
    }

    /// <summary>
    /// Applies the preferred queue length, size and time, and reports
    /// whether the driver accepted them.
    /// </summary>
    public void TuneQueues(Action<string>? log = null)
    {
      // Each parameter is attempted even if an earlier one fails, so the log reports all three
      // outcomes.
      var length = TrySetParam(ParamQueueLength, PreferredQueueLength);
      var size = TrySetParam(ParamQueueSize, PreferredQueueSize);
      var time = TrySetParam(ParamQueueTime, PreferredQueueTime);

      if (length && size && time)
      {
        log?.Invoke(
          $"queue tuned: length={PreferredQueueLength} " +
          $"size={PreferredQueueSize} time={PreferredQueueTime}ms " +
          $"(driver accepted all three)");
        return;
      }

      if (log is not null)
      {
        log($"QUEUE TUNING REJECTED (length={length} size={size} " +
          $"time={time}); rejected parameters stay at driver defaults " +
          "(queue time 2000 ms) -- expect seconds of added latency " +
          "under load until this is fixed");
      }
    }

    /// <summary>
    /// Stops the handle without closing it; Dispose is still required. Both directions are shut
    /// down (3), so a receive blocked waiting for packets returns.
    /// </summary>
    public void Shutdown()
    {
      if (handle != IntPtr.Zero)
      {
        api.Shutdown(handle, 3);
      }
    }

    public void Dispose()
    {
      if (handle == IntPtr.Zero)
      {
        return;
      }

      api.Close(handle);
      handle = IntPtr.Zero;
    }
  }

  #endregion
}
