/*
 * Contract for a NAT gateway: a start call that returns success as a bool, and a stop call.
 */
namespace Platform.WindowsInterop.Networking;

internal interface IWinNatGateway
{
    bool EnsureStarted();
    void Stop();
}
