using System;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// WINDIVERT_ADDRESS: the layer-metadata block the driver pairs with
/// each packet. The checksum bits and the interface fields are the
/// only ones this component reads; the rest pass through untouched.
/// </summary>
public static class WinDivertAddress
{
  /// <summary>
  /// Size of the managed buffers built here. It is larger than the native block, and only the first
  /// NativeBytes are copied into a batch slot.
  /// </summary>
  public const Int32 Bytes = 128;

  public const Int32 LayerNetwork = 0;
  public const Int32 LayerNetworkForward = 1;

  public const UInt64 FlagSniff = 0x0001;
  public const UInt64 FlagDrop = 0x0002;
  public const UInt64 FlagRecvOnly = 0x0004;
  public const UInt64 FlagSendOnly = 0x0008;

  /// <summary>
  /// Bit 17 of the flags word at offset 8: set when the packet is
  /// outbound.
  /// </summary>
  private const Int32 BitOutbound = 17;

  /// <summary>
  /// Bits 21/22/23: the IP, TCP and UDP checksum-validity flags.
  /// A translated packet's checksums must be recomputed after the rewrite
  /// or the receiving stack discards it.
  /// </summary>
  private const Int32 BitIpChecksum = 21;
  private const Int32 BitTcpChecksum = 22;
  private const Int32 BitUdpChecksum = 23;

  private const Int32 OffsetFlags = 8;
  private const Int32 OffsetInterfaceIndex = 16;
  private const Int32 OffsetSubInterfaceIndex = 20;

  /// <summary>
  /// Native WINDIVERT_ADDRESS size.
  /// </summary>
  public const Int32 NativeBytes = 80;

  public static Byte[] Injection(UInt32 interfaceIndex,
    Int32 layer = LayerNetworkForward)
  {
    var address = new Byte[Bytes];

    // The layer goes in the low byte, and 0x0002_0000 is bit 17, the outbound flag. The checksum
    // bits stay clear. Layer 1 gives 0x00020001.
    var flags =
      (UInt32)layer | 0x0002_0000;
    // BitConverter writes host byte order, which is little-endian on Windows.
    System.BitConverter.TryWriteBytes(address.AsSpan(OffsetFlags, 4), flags);

    System.BitConverter.TryWriteBytes(
      address.AsSpan(OffsetInterfaceIndex, 4), interfaceIndex);
    System.BitConverter.TryWriteBytes(
      address.AsSpan(OffsetSubInterfaceIndex, 4), 0u);

    return address;
  }

  public static UInt32 InterfaceIndexOf(ReadOnlySpan<Byte> address)
  {
    return System.BitConverter.ToUInt32(
      address.Slice(OffsetInterfaceIndex, 4));
  }

  public static Int32 LayerOf(ReadOnlySpan<Byte> address)
  {
    // The low 8 bits of the flags word carry the layer, matching how Injection writes it.
    return (Int32)System.BitConverter.ToUInt32(address.Slice(OffsetFlags, 4)) & 0xFF;
  }

  public static Boolean IsOutbound(ReadOnlySpan<Byte> address)
  {
    var flags = System.BitConverter.ToUInt32(address.Slice(OffsetFlags, 4));
    return ((flags >> BitOutbound) & 1) == 1;
  }

  /// <summary>
  /// Clears the three checksum-validity bits of the address.
  /// </summary>
  public static void ClearChecksumFlags(Span<Byte> address)
  {
    // Other flag bits, the layer included, are preserved. The span must hold at least 12 bytes.
    var flags = System.BitConverter.ToUInt32(address.Slice(OffsetFlags, 4));
    flags &=
      ~((1u << BitIpChecksum) | (1u << BitTcpChecksum) | (1u << BitUdpChecksum));
    System.BitConverter.TryWriteBytes(address.Slice(OffsetFlags, 4), flags);
  }
}
