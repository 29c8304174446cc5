/*
 * Holds a batch of packets in one pinned byte buffer and one pinned table of native address slots,
 * so native calls can take raw pointers to both. It is filled in one of two ways: a native batched
 * receive followed by SetReceived, which splits the bytes into per-packet offset and length slots,
 * or TryAppend. Count and UsedBytes bound what the pointer and span accessors may index. Clear
 * resets the batch for reuse, and Dispose releases both pins.
 */
using System;
using System.Runtime.InteropServices;

namespace Platform.WindowsInterop.Nat;

/// <summary>
/// Contiguous packet storage plus one native-size metadata slot per
/// packet. The bytes stay pinned for the entire batch lifetime.
/// </summary>
public sealed class PacketBatch : IDisposable
{
  /// <summary>
  /// Conservative reservation for jumbo packets on top of the typical
  /// per-slot size.
  /// </summary>
  private const Int32 MaxPacketBytes = 65535;
  private const Int32 TypicalPacketBytes = 1600;

  private readonly Byte[] packets;
  private readonly Byte[] addresses;
  private readonly Int32[] offsets;
  private readonly Int32[] lengths;
  private GCHandle packetPin;
  private GCHandle addressPin;
  private Boolean disposed;

  public PacketBatch(Int32 capacity)
  {
    if (capacity is < 1 or > WinDivert.MaxBatch)
      throw new ArgumentOutOfRangeException(nameof(capacity),
        $"1..{WinDivert.MaxBatch}");
    Capacity = capacity;
    // With capacity 255 the packet buffer is 65535 + 255 × 1600 = 473535 bytes and the address
    // table is 255 × 80 = 20400 bytes.
    packets = new Byte[MaxPacketBytes + capacity * TypicalPacketBytes];
    addresses = new Byte[capacity * WinDivertAddress.NativeBytes];
    offsets = new Int32[capacity];
    lengths = new Int32[capacity];
    packetPin = GCHandle.Alloc(packets, GCHandleType.Pinned);
    addressPin = GCHandle.Alloc(addresses, GCHandleType.Pinned);
  }

  public Int32 Capacity { get; }
  public Int32 Count { get; private set; }
  public Int32 UsedBytes { get; private set; }
  public Int32 PacketBytes => packets.Length;
  public IntPtr PacketPointer => packetPin.AddrOfPinnedObject();
  public IntPtr AddressPointer => addressPin.AddrOfPinnedObject();

  public IntPtr PacketPointerAt(Int32 index) =>
    PacketPointer + offsets[index];

  public IntPtr AddressPointerAt(Int32 index) =>
    AddressPointer + index * WinDivertAddress.NativeBytes;

  public Int32 LengthAt(Int32 index) => lengths[index];

  public Span<Byte> PacketAt(Int32 index) =>
    packets.AsSpan(offsets[index], lengths[index]);

  public Span<Byte> AddressAt(Int32 index) =>
    addresses.AsSpan(index * WinDivertAddress.NativeBytes,
      WinDivertAddress.NativeBytes);

  public void Clear()
  {
    // Only the counters reset; old bytes and slot entries remain but lie beyond Count.
    Count = 0;
    UsedBytes = 0;
  }

  internal void SetReceived(Int32 bytes, Int32 addressCount)
  {
    Count = 0;
    UsedBytes = bytes;

    // The driver reports both packet length and returned address length.
    // Obey the native address count but also walk the IP length fields:
    // a malformed count cannot turn later packet bytes into fake headers.
    addressCount = Math.Min(addressCount, Capacity);
    // Example: 120 bytes starting with 0x45 and a total length of 60 give slot 0 at offset 0 with
    // length 60, and the walk resumes at 60; fewer than 20 remaining bytes end it.
    var position = 0;
    while (Count < addressCount && position + 20 <= bytes)
    {
      var version = packets[position] >> 4;
      int length;
      if (version == 4)
      {
        // The IPv4 total length is big-endian and already includes the header.
        length = (packets[position + 2] << 8) | packets[position + 3];
      }
      else if (version == 6 && position + 40 <= bytes)
      {
        // The IPv6 payload length excludes the 40-byte fixed header, so 40 is added back.
        length = 40 + ((packets[position + 4] << 8) | packets[position + 5]);
      }
      else break;
      if (length < 20 || position + length > bytes) break;
      offsets[Count] = position;
      lengths[Count] = length;
      Count++;
      position += length;
    }
  }

  public Boolean TryAppend(ReadOnlySpan<Byte> packet, ReadOnlySpan<Byte> address)
  {
    if (Count >= Capacity) return false;
    // A full slot table or a packet that would overrun the buffer makes the call return false
    // without changing Count or UsedBytes.
    if (UsedBytes + packet.Length > packets.Length) return false;
    packet.CopyTo(packets.AsSpan(UsedBytes));
    // Only the first NativeBytes of the address are copied, so a longer buffer is accepted; a
    // shorter one makes Slice throw before the counters change.
    address.Slice(0, WinDivertAddress.NativeBytes).CopyTo(AddressAt(Count));
    offsets[Count] = UsedBytes;
    lengths[Count] = packet.Length;
    UsedBytes += packet.Length;
    Count++;
    return true;
  }

  public void Dispose()
  {
    if (disposed) return;
    disposed = true;
    if (packetPin.IsAllocated) packetPin.Free();
    if (addressPin.IsAllocated) addressPin.Free();
  }
}
