/*
 * Common contract of both adapter transports: open a channel, send standard or extended frames,
 * and raise events for received frames and receive errors.
 */
namespace ZalroDor.Can;

public interface ICanTransport : IDisposable
{
    bool IsOpen { get; }
    event EventHandler<CanFrame>? FrameReceived;
    event EventHandler<string>? ReceiveError;
    void Open(uint deviceIndex, uint channelIndex);
    void Open(uint deviceIndex, uint channelIndex, int bitrate);
    void SendStandard(uint id, ReadOnlySpan<byte> data);
    void SendExtended(uint id, ReadOnlySpan<byte> data);
}
