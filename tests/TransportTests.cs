/*
 * Transport tests: both adapter transports must return sent standard and extended frames through
 * FrameReceived, count traffic and fill in health. A scripted PCAN API then drives the receive
 * loop through an error frame followed by a failed read.
 */
using System.Collections.Concurrent;
using ZalroDor.Can;

namespace ZalroDor.Tests;

public class TransportTests
{
    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms for up to ten seconds, then asserts once more so a timeout fails the
        // test.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(10);
        Assert.True(condition());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Transport_RoundTripsFramesThroughAdapterStub(bool pcan)
    {
        ICanTransport transport = pcan ? new PcanTransport() : new ControlCanTransport();
        var diagnostics = (ICanDiagnostics)transport;
        var received = new ConcurrentQueue<CanFrame>();
        string? error = null;
        transport.FrameReceived += (_, frame) => received.Enqueue(frame);
        transport.ReceiveError += (_, text) => error = text;
        transport.Open(0, 1, 250);
        transport.SendStandard(0x6A0, [1, 2, 3]);
        transport.SendExtended(0x18FF50E5, [9]);
        // StatusCode is filled in by a status poll in the receive loop, so waiting for it as well
        // as the two frames keeps the health assertions from running before that poll.
        WaitFor(() => received.Count == 2 && diagnostics.Health.StatusCode is not null);

        Assert.Equal(["6A0 False 010203", "18FF50E5 True 09"],
            received.Select(frame => $"{frame.Id:X} {frame.IsExtended} {Convert.ToHexString(frame.Data)}"));
        var sample = diagnostics.SampleTraffic();
        // The two sends count as submitted, and the two returned frames count as received.
        Assert.Equal((2L, 2L), (sample.RxFrames, sample.TxSubmitted));
        Assert.Equal("Error Active / 正常", diagnostics.Health.State);
        // Dispose must close the transport without raising ReceiveError.
        transport.Dispose();
        Assert.False(transport.IsOpen);
        Assert.Null(error);
    }

    [Fact]
    public void PcanReceiveLoop_CountsErrorFramesAndReportsFailedRead()
    {
        var api = new ScriptedPcanApi();
        // An error frame of type 0x40, with REC 7 in byte 3 and TEC 130 in byte 4.
        api.Reads.Enqueue((0, new PcanMessage { Id = 0x4, Type = 0x40, Length = 5, Data = [0, 0, 0, 7, 130, 0, 0, 0] }));
        // 0x10000 is not zero and shares no bit with the bus-state mask, so the loop raises
        // ReceiveError and stops.
        api.Reads.Enqueue((0x10000, new PcanMessage { Data = new byte[8] }));
        using var transport = new PcanTransport(api);
        string? error = null;
        using var failed = new ManualResetEventSlim();
        transport.ReceiveError += (_, text) => { error = text; failed.Set(); };
        transport.Open(0, 0);
        // The error frame was handled before the failed read, so Health already holds its counters
        // when ReceiveError fires.
        Assert.True(failed.Wait(10000));

        Assert.Equal((130, 7, 1L), (transport.Health.Tec, transport.Health.Rec, transport.Health.ErrorReports));
        // The status is printed with eight hex digits, while this ErrorText drops leading zeros.
        Assert.Equal("PCAN 读取失败：0x00010000 · text 10000", error);
    }

    private sealed class ScriptedPcanApi : IPcanApi
    {
        public ConcurrentQueue<(uint Status, PcanMessage Message)> Reads { get; } = new();
        public uint Initialize(ushort channel, ushort bitrate) => 0;
        public uint Uninitialize(ushort channel) => 0;
        public uint SetListenOnly(ushort channel, uint value) => 0;
        public uint SetErrorFrames(ushort channel) => 0;
        public uint GetStatus(ushort channel) => 0;
        public uint Write(ushort channel, ref PcanMessage message) => 0;
        public string ErrorText(uint status) => $"text {status:X}";
        public uint Read(ushort channel, ref PcanMessage message, out PcanTimestamp timestamp)
        {
            timestamp = default;
            // Once the script is used up, each read returns 0x20.
            if (!Reads.TryDequeue(out var read)) return 0x20;
            message = read.Message;
            return read.Status;
        }
    }
}
