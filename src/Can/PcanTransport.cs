/*
 * Drives a PEAK USB adapter through PCANBasic.dll behind IPcanApi, so PcanTransport can also be
 * built over a substitute API through its internal constructor. Open maps the channel index to a
 * native handle, sets normal mode, initializes with a packed timing word, enables error frames and
 * starts the receive task. Open, sends and the start of Dispose run under one lock, so a send
 * cannot interleave with them. Dispose waits for the receive task outside the lock and then
 * uninitializes the channel.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalroDor.Can;

internal struct PcanMessage
{
    public uint Id;
    /// <summary>
    /// SendFrame writes 0x00 for a standard id and 0x02 for an extended id.
    /// </summary>
    public byte Type;
    public byte Length;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
    public byte[] Data;
}

internal struct PcanTimestamp
{
    public uint Millis;
    public ushort MillisOverflow;
    public ushort Micros;
}

/// <summary>
/// Thin layer over PCAN-Basic. The numeric results are raw statuses, where 0 means success.
/// </summary>
internal interface IPcanApi
{
    uint Initialize(ushort channel, ushort bitrate);
    uint Uninitialize(ushort channel);
    uint SetListenOnly(ushort channel, uint value);
    uint Read(ushort channel, ref PcanMessage message, out PcanTimestamp timestamp);
    uint Write(ushort channel, ref PcanMessage message);
    string ErrorText(uint status);
    uint SetErrorFrames(ushort channel);
    uint GetStatus(ushort channel);
}

internal sealed class PcanNativeApi : IPcanApi
{
    public uint Initialize(ushort channel, ushort bitrate) =>
        CAN_Initialize(channel, bitrate, 0, 0, 0);

    public uint Uninitialize(ushort channel) => CAN_Uninitialize(channel);

    public uint SetListenOnly(ushort channel, uint value) =>
        CAN_SetValue(channel, 8, ref value, sizeof(uint));

    public uint SetErrorFrames(ushort channel)
    {
        // Writes 1 to parameter 0x20. Open does not fail on a bad status here; it uses the status
        // only for the health summary.
        uint value = 1;
        return CAN_SetValue(channel, 0x20, ref value, sizeof(uint));
    }

    public uint GetStatus(ushort channel) => CAN_GetStatus(channel);

    public uint Read(ushort channel, ref PcanMessage message, out PcanTimestamp timestamp) =>
        CAN_Read(channel, ref message, out timestamp);

    public uint Write(ushort channel, ref PcanMessage message) => CAN_Write(channel, ref message);

    public string ErrorText(uint status)
    {
        var text = new StringBuilder(256);
        // Uses a 256-character buffer. If the lookup returns a nonzero status, a fixed fallback
        // message is returned instead.
        return CAN_GetErrorText(status, 0x09, text) == 0 ? text.ToString() : "未知 PCAN 错误";
    }

    [DllImport("PCANBasic.dll")]
    private static extern uint CAN_Initialize(ushort channel, ushort bitrate, byte hwType, uint ioPort, ushort interrupt);

    [DllImport("PCANBasic.dll")]
    private static extern uint CAN_Uninitialize(ushort channel);

    [DllImport("PCANBasic.dll")]
    private static extern uint CAN_GetStatus(ushort channel);

    [DllImport("PCANBasic.dll")]
    private static extern uint CAN_SetValue(ushort channel, byte parameter, ref uint value, uint size);

    [DllImport("PCANBasic.dll")]
    private static extern uint CAN_Read(ushort channel, ref PcanMessage message, out PcanTimestamp timestamp);

    [DllImport("PCANBasic.dll")]
    private static extern uint CAN_Write(ushort channel, ref PcanMessage message);

    [DllImport("PCANBasic.dll", CharSet = CharSet.Ansi)]
    private static extern uint CAN_GetErrorText(uint status, ushort language, StringBuilder text);
}

public sealed partial class PcanTransport : ICanTransport, ICanDiagnostics
{
    private const uint QueueEmpty = 0x20;
    private readonly IPcanApi _api;
    /// <summary>
    /// Guards IsOpen, _channel, _cancel and _receiveTask across Open, SendFrame and Dispose.
    /// </summary>
    private readonly object _sync = new();
    private CancellationTokenSource? _cancel;
    private Task? _receiveTask;
    private ushort _channel;
    private CanHealth _health = new(null, "未连接", null, null, null, "PCAN 错误帧：尚无计数样本", 0, "--", DateTime.UtcNow);
    private readonly CanTrafficMeter _traffic = new();
    public CanHealth Health => Volatile.Read(ref _health);
    public TrafficSample SampleTraffic() => _traffic.Sample();

    public bool IsOpen { get; private set; }

    public event EventHandler<CanFrame>? FrameReceived;
    public event EventHandler<string>? ReceiveError;

    /// <summary>Map channel index 0..15 to PEAK USB-Bus1..16 native handles.</summary>
    public static ushort UsbChannelHandle(uint channelIndex)
    {
        if (channelIndex >= 16)
            throw new ArgumentOutOfRangeException(nameof(channelIndex), "PCAN USB 通道范围为 1—16。");
        // Indices 0 to 7 map to 0x51 to 0x58, and 8 to 15 map to 0x509 to 0x510. For example,
        // index 2 gives 0x53 and index 10 gives 0x50B.
        return (ushort)(channelIndex < 0x8 ? 0x0051 + channelIndex : 0x0501 + channelIndex);
    }

    public PcanTransport() : this(new PcanNativeApi())
    {
    }

    internal PcanTransport(IPcanApi api) => _api = api;

    public void Open(uint deviceIndex, uint channelIndex) => Open(deviceIndex, channelIndex, 500);

    public void Open(uint deviceIndex, uint channelIndex, int bitrate)
    {
        // These are the same timing byte pairs as in the ZLG transport, packed with the first byte
        // high: 0x00 and 0x1C give 0x001C for 500 kbit/s. As there, the bitrate is checked before
        // the IsOpen test.
        ushort btr0Btr1 = bitrate switch
        {
            125 => 0x031C,
            250 => 0x011C,
            500 => 0x001C,
            1000 => 0x0014,
            _ => throw new ArgumentOutOfRangeException(nameof(bitrate))
        };
        lock (_sync)
        {
            if (IsOpen) return;
            // A Dispose still waiting for the old receive task clears these fields and
            // uninitializes _channel afterwards, so Open must not start a new channel before then.
            if (_receiveTask is not null) throw new InvalidOperationException("PCAN 正在断开，请稍后再连接。");
            _channel = UsbChannelHandle(channelIndex);
            try
            {
                // This is the first native call, so a missing DLL or one with the wrong bitness
                // fails here and is rewrapped by the catch blocks below.
                Check(_api.SetListenOnly(_channel, 0), "设置正常模式失败");
                var init = _api.Initialize(_channel, btr0Btr1);
                if (init != 0)
                {
                    // If the status has bit 0x02000000 set, the channel is uninitialized first.
                    // Any nonzero status then throws through Check.
                    if ((init & 0x02000000) != 0) _ = _api.Uninitialize(_channel);
                    Check(init, $"连接失败（{bitrate} kbit/s）");
                }
                var errorFrameStatus = _api.SetErrorFrames(_channel);
                _health = new CanHealth(
                    StatusCode: 0,
                    State: "Error Active / 正常",
                    Tec: null,
                    Rec: null,
                    CounterTime: null,
                    CounterSource: errorFrameStatus == 0 ? "PCAN 错误帧：等待计数更新（未收到不等于0）" : $"设备/驱动不支持错误帧：0x{errorFrameStatus:X8}",
                    ErrorReports: 0,
                    LastError: "--",
                    Updated: DateTime.UtcNow);
                _traffic.Reset(bitrate * 1000);
                IsOpen = true;
                _cancel = new CancellationTokenSource();
                // The token is copied to a local so that the task never reads _cancel, which
                // Dispose sets to null.
                var token = _cancel.Token;
                _receiveTask = Task.Run(() => ReceiveLoop(token));
            }
            catch (DllNotFoundException ex)
            {
                throw new InvalidOperationException("未找到 PCANBasic.dll。请安装 PEAK-System 驱动及 PCAN-Basic x86 运行时。", ex);
            }
            catch (BadImageFormatException ex)
            {
                throw new InvalidOperationException("PCANBasic.dll 位数不匹配。本程序需要 x86（32 位）DLL。", ex);
            }
        }
    }

    public void SendStandard(uint id, ReadOnlySpan<byte> data) => SendFrame(id, data, false);

    public void SendExtended(uint id, ReadOnlySpan<byte> data) => SendFrame(id, data, true);

    private void SendFrame(uint id, ReadOnlySpan<byte> data, bool extended)
    {
        // Id and length are checked before the lock is taken, with the same limits as in the ZLG
        // transport.
        if (id > (extended ? 0x1FFFFFFFu : 0x7FFu)) throw new ArgumentOutOfRangeException(nameof(id), "CAN ID 越界。");
        if (data.Length > 8) throw new ArgumentOutOfRangeException(nameof(data), "经典 CAN 最多 8 字节。");
        lock (_sync)
        {
            if (!IsOpen) throw new InvalidOperationException("PCAN 未连接。");
            var message = new PcanMessage
            {
                Id = id,
                Type = extended ? (byte)0x02 : (byte)0x00,
                Length = (byte)data.Length,
                Data = new byte[8]
            };
            // Bytes past data.Length stay zero, and Length holds the real count.
            data.CopyTo(message.Data);
            // If the write fails, this throws before the frame is counted.
            Check(_api.Write(_channel, ref message), "发送失败");
            _traffic.Record(true, extended, data.Length, false);
        }
    }

    private void Check(uint status, string operation)
    {
        if (status != 0) throw new InvalidOperationException($"PCAN {operation}：0x{status:X8} · {_api.ErrorText(status)}");
    }

    public void Dispose()
    {
        CancellationTokenSource? cancel;
        Task? receiveTask;
        lock (_sync)
        {
            if (!IsOpen) return;
            // Clearing IsOpen first makes any later send fail and a repeated Dispose return early.
            IsOpen = false;
            cancel = _cancel;
            receiveTask = _receiveTask;
            cancel?.Cancel();
        }
        // The wait happens outside the lock, so other callers can take the lock meanwhile.
        // GetResult rethrows any exception the task ended with.
        receiveTask?.GetAwaiter().GetResult();
        lock (_sync)
        {
            // The Uninitialize status is not checked. The finally block still disposes the token
            // source and clears the fields if the call throws.
            try { _api.Uninitialize(_channel); }
            finally
            {
                cancel?.Dispose();
                _cancel = null;
                _receiveTask = null;
            }
        }
    }
}
