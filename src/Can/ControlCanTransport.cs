/*
 * Drives a USBCAN-II adapter through ControlCAN.dll. Open opens the device, then initializes and
 * starts one channel with timing bytes chosen from the bitrate. It then resets the traffic meter
 * and the health snapshot and starts a background receive task. The two send methods check and
 * pack a frame for VCI_Transmit. Close cancels the receive task, waits briefly, then resets the
 * channel and closes the device. The device and channel indices saved by Open are reused by every
 * later send and by Close.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalroDor.Can;

public sealed partial class ControlCanTransport : ICanTransport, ICanDiagnostics
{
    private const uint DeviceTypeUsbCan2 = 4;
    /// <summary>
    /// Native calls here report success as 1, unlike PCAN-Basic, where 0 means success.
    /// </summary>
    private const uint StatusOk = 1;
    private CancellationTokenSource? _receiveCancel;
    private Task? _receiveTask;
    private uint _deviceIndex;
    private uint _channelIndex;
    /// <summary>
    /// Shown before any Open. It is replaced as a whole record, and Health reads the reference with
    /// Volatile.Read.
    /// </summary>
    private CanHealth _health = new(null, "未连接", null, null, null, "ZLG 控制器寄存器：等待读取", 0, "--", DateTime.UtcNow);
    private readonly CanTrafficMeter _traffic = new();
    public CanHealth Health => Volatile.Read(ref _health);
    public TrafficSample SampleTraffic() => _traffic.Sample();
    public bool IsOpen { get; private set; }
    public event EventHandler<CanFrame>? FrameReceived;
    public event EventHandler<string>? ReceiveError;
    public void Open(uint deviceIndex, uint channelIndex) => Open(deviceIndex, channelIndex, 500);
    public void Open(uint deviceIndex, uint channelIndex, int bitrate)
    {
        // The bitrate is in kbit/s and selects the controller's two timing bytes. Only 125, 250,
        // 500 and 1000 are accepted. This check runs before the IsOpen test, so a bad bitrate
        // throws even on an open instance.
        var (timing0, timing1) = bitrate switch
        {
            125 => ((byte)0x03, (byte)0x1C),
            250 => ((byte)0x01, (byte)0x1C),
            500 => ((byte)0x00, (byte)0x1C),
            1000 => ((byte)0x00, (byte)0x14),
            _ => throw new ArgumentOutOfRangeException(nameof(bitrate))
        };
        // A second Open on an open instance returns silently and keeps the first indices and
        // bitrate.
        if (IsOpen) return;
        _deviceIndex = deviceIndex;
        _channelIndex = channelIndex;
        if (VCI_OpenDevice(DeviceTypeUsbCan2, deviceIndex, 0) != StatusOk)
            throw new InvalidOperationException("打开 USBCAN-II 失败。请确认设备未被其他程序占用，并检查 ControlCAN.dll。 ");
        var config = new VciInitConfig
        {
            AccCode = 0, AccMask = 0xFFFFFFFF, Filter = 1,
            Timing0 = timing0, Timing1 = timing1, Mode = 0
        };
        if (VCI_InitCAN(DeviceTypeUsbCan2, deviceIndex, channelIndex, ref config) != StatusOk)
        {
            // The device is already open, so it is closed again; a later Open can then start over.
            VCI_CloseDevice(DeviceTypeUsbCan2, deviceIndex);
            throw new InvalidOperationException($"初始化 CAN 失败（{bitrate} kbit/s）。");
        }
        if (VCI_StartCAN(DeviceTypeUsbCan2, deviceIndex, channelIndex) != StatusOk)
        {
            // The channel was initialized, so it is reset before the device is closed.
            VCI_ResetCAN(DeviceTypeUsbCan2, deviceIndex, channelIndex);
            VCI_CloseDevice(DeviceTypeUsbCan2, deviceIndex);
            throw new InvalidOperationException("启动 CAN 通道失败。");
        }
        // The meter takes bit/s, so 500 kbit/s becomes 500000.
        _traffic.Reset(bitrate * 1000);
        _health = new CanHealth(
            StatusCode: null,
            State: "等待状态",
            Tec: null,
            Rec: null,
            CounterTime: null,
            CounterSource: "ZLG 控制器寄存器：等待读取",
            ErrorReports: 0,
            LastError: "--",
            Updated: DateTime.UtcNow);
        // IsOpen becomes true only after the channel has started, so SendFrame refuses frames
        // until then.
        IsOpen = true;
        _receiveCancel = new CancellationTokenSource();
        _receiveTask = Task.Run(() => ReceiveLoop(_receiveCancel.Token));
    }

    public void SendStandard(uint id, ReadOnlySpan<byte> data) =>
        SendFrame(id, data, false);

    public void SendExtended(uint id, ReadOnlySpan<byte> data) =>
        SendFrame(id, data, true);

    private void SendFrame(uint id, ReadOnlySpan<byte> data, bool extended)
    {
        if (!IsOpen) throw new InvalidOperationException("CAN 未连接。");
        // Standard ids fit 11 bits (up to 0x7FF) and extended ids fit 29 bits (up to 0x1FFFFFFF).
        // Classic CAN carries at most 8 data bytes.
        if (id > (extended ? 0x1FFFFFFFu : 0x7FFu) || data.Length > 8)
            throw new ArgumentOutOfRangeException(nameof(id));
        // The native record always holds 8 data bytes. A 3-byte payload leaves bytes 3 to 7 at
        // zero, and DataLen 3 gives the real length.
        var payload = new byte[8];
        data.CopyTo(payload);
        var obj = new VciCanObj
        {
            Id = id,
            SendType = 0,
            RemoteFlag = 0,
            ExternFlag = extended ? (byte)1 : (byte)0,
            DataLen = (byte)data.Length,
            Data = payload,
            Reserved = new byte[3]
        };
        // VCI_Transmit returns how many frames it took, so anything other than 1 for this
        // one-element array is a failure.
        if (VCI_Transmit(DeviceTypeUsbCan2, _deviceIndex, _channelIndex, new[] { obj }, 1) != 1)
            throw new InvalidOperationException("CAN 发送失败。");
        // A frame is counted only after the adapter has accepted it.
        _traffic.Record(true, extended, data.Length, false);
    }
    public void Close()
    {
        if (!IsOpen) return;
        _receiveCancel?.Cancel();
        // Waits at most 300 ms for the receive task before the channel is reset and the device is
        // closed.
        _receiveTask?.Wait(300);
        VCI_ResetCAN(DeviceTypeUsbCan2, _deviceIndex, _channelIndex);
        VCI_CloseDevice(DeviceTypeUsbCan2, _deviceIndex);
        _receiveCancel?.Dispose();
        _receiveCancel = null;
        IsOpen = false;
    }
    /// <summary>
    /// Dispose only calls Close, so the instance can be opened again afterwards.
    /// </summary>
    public void Dispose() => Close();

    /// <summary>
    /// The packed sequential layout with fixed 8- and 3-byte arrays mirrors the native frame
    /// record. SendFrame fills both arrays at their full size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct VciCanObj
    {
        public uint Id;
        public uint TimeStamp;
        public byte TimeFlag;
        public byte SendType;
        public byte RemoteFlag;
        public byte ExternFlag;
        public byte DataLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] Data;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] Reserved;
    }

    /// <summary>
    /// Controller status record that VCI_ReadCANStatus fills through its out parameter.
    /// </summary>
    internal struct VciCanStatus
    {
        public byte ErrInterrupt;
        public byte Mode;
        public byte Status;
        public byte ArbitrationCapture;
        public byte ErrorCapture;
        public byte WarningLimit;
        public byte Rec;
        public byte Tec;
        public uint Reserved;
    }

    /// <summary>
    /// Passed by reference to VCI_InitCAN. Open fills the two timing bytes from its bitrate table.
    /// </summary>
    private struct VciInitConfig
    {
        public uint AccCode;
        public uint AccMask;
        public uint Reserved;
        public byte Filter;
        public byte Timing0;
        public byte Timing1;
        public byte Mode;
    }

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_ReadCANStatus(uint deviceType, uint deviceIndex, uint canIndex, out VciCanStatus status);

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_OpenDevice(uint deviceType, uint deviceIndex, uint reserved);

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_CloseDevice(uint deviceType, uint deviceIndex);

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_InitCAN(uint deviceType, uint deviceIndex, uint canIndex, ref VciInitConfig config);

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_StartCAN(uint deviceType, uint deviceIndex, uint canIndex);

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_ResetCAN(uint deviceType, uint deviceIndex, uint canIndex);

    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_Transmit(uint deviceType, uint deviceIndex, uint canIndex,
        [In] VciCanObj[] send, uint length);

    /// <summary>
    /// [Out] copies the entries filled by the native side back into the managed array.
    /// </summary>
    [DllImport("ControlCAN.dll")]
    private static extern uint VCI_Receive(uint deviceType, uint deviceIndex, uint canIndex,
        [Out] VciCanObj[] receive, uint length, int waitTime);
}
