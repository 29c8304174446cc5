/*
 * Control states for a client device: none, disconnected, or blocked.
 */
namespace Shared.Contracts.Interop;

public enum ClientControl
{
    None,
    Disconnected,
    Blocked
}
