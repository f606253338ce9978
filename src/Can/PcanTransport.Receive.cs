/*
 * Receive side of the PCAN transport. ReceiveLoop reads the channel until Dispose cancels its
 * token. Data frames are counted and raised; error frames are not raised but carry the receive and
 * transmit error counters into the health record. When the queue is empty, or the read reports a
 * bus state, the health record takes the channel status and the loop waits briefly. Any other read
 * status raises ReceiveError and ends the loop.
 */
using ZalroDor.Diagnostics;

namespace ZalroDor.Can;

public sealed partial class PcanTransport
{
    private const byte RemoteFrameType = 0x01;
    private const byte ExtendedFrameType = 0x02;
    private const byte ErrorFrameType = 0x40;
    private const byte StatusFrameType = 0x80;
    /// <summary>
    /// Bus-Off, Error Passive and Error Warning bits, as CanHealthDecoder.Pcan names them.
    /// </summary>
    private const uint BusStates = 0x10 | 0x40000 | 0xC;

    private void ReceiveLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            var message = new PcanMessage { Data = new byte[8] };
            var status = _api.Read(_channel, ref message, out _);
            if (status == QueueEmpty || (status & BusStates) != 0)
            {
                var code = _api.GetStatus(_channel);
                Volatile.Write(ref _health, Health with { StatusCode = code, State = CanHealthDecoder.Pcan(code), Updated = DateTime.UtcNow });
                // The wait ends early, without throwing, when the token is cancelled.
                token.WaitHandle.WaitOne(10);
                continue;
            }
            if (status != 0)
            {
                ReceiveError?.Invoke(this, $"PCAN 读取失败：0x{status:X8} · {_api.ErrorText(status)}");
                return;
            }
            var dlc = Math.Min((int)message.Length, 8);
            if ((message.Type & ErrorFrameType) != 0)
            {
                // Data bytes 3 and 4 of an error frame hold the receive and transmit error counters.
                var last = Health;
                var now = DateTime.UtcNow;
                Volatile.Write(ref _health, last with
                {
                    Tec = message.Data[4], Rec = message.Data[3], CounterTime = now,
                    CounterSource = "PCAN 错误帧：TEC/REC 计数", ErrorReports = last.ErrorReports + 1,
                    LastError = $"错误帧 ID {NumericDisplay.Raw(message.Id, 2)} / 数据 {NumericDisplay.Bytes(message.Data[..dlc])}", Updated = now
                });
                continue;
            }
            if ((message.Type & StatusFrameType) != 0) continue;
            var extended = (message.Type & ExtendedFrameType) != 0;
            var remote = (message.Type & RemoteFrameType) != 0;
            _traffic.Record(false, extended, dlc, remote);
            // Remote frames are counted on the bus but carry no data to show.
            if (!remote) FrameReceived?.Invoke(this, new CanFrame(message.Id, extended, message.Data[..dlc], DateTime.Now));
        }
    }
}
