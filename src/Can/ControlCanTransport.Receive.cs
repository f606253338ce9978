/*
 * Receive side of the ZLG transport. ReceiveLoop polls VCI_Receive on the channel that Open saved,
 * counts and raises every received frame, and after each poll replaces the health record from
 * VCI_ReadCANStatus. It runs until Close cancels its token, and ends early with ReceiveError when
 * the native read fails.
 */
using ZalroDor.Diagnostics;

namespace ZalroDor.Can;

public sealed partial class ControlCanTransport
{
    /// <summary>
    /// VCI_Receive reports a failed read as 0xFFFFFFFF; otherwise it returns the number of frames.
    /// </summary>
    private const uint ReceiveFailed = uint.MaxValue;

    private void ReceiveLoop(CancellationToken token)
    {
        var buffer = new VciCanObj[100];
        while (!token.IsCancellationRequested)
        {
            var count = VCI_Receive(DeviceTypeUsbCan2, _deviceIndex, _channelIndex, buffer, (uint)buffer.Length, 0);
            if (count == ReceiveFailed)
            {
                ReceiveError?.Invoke(this, "VCI_Receive 读取失败，请检查 USBCAN-II 连接。");
                return;
            }
            for (var index = 0; index < count; index++)
            {
                var obj = buffer[index];
                var dlc = Math.Min((int)obj.DataLen, 8);
                _traffic.Record(false, obj.ExternFlag != 0, dlc, obj.RemoteFlag != 0);
                // Remote frames are counted on the bus but carry no data to show.
                if (obj.RemoteFlag == 0)
                    FrameReceived?.Invoke(this, new CanFrame(obj.Id, obj.ExternFlag != 0, obj.Data[..dlc], DateTime.Now));
            }
            ReadStatus();
            // The wait ends early, without throwing, when the token is cancelled.
            if (count == 0) token.WaitHandle.WaitOne(10);
        }
    }

    /// <summary>
    /// A read that shows an error interrupt counts one error report and keeps its raw error
    /// capture; a failed status read leaves the previous record in place.
    /// </summary>
    private void ReadStatus()
    {
        if (VCI_ReadCANStatus(DeviceTypeUsbCan2, _deviceIndex, _channelIndex, out var status) != StatusOk) return;
        var last = Health;
        var now = DateTime.UtcNow;
        var error = status.ErrInterrupt != 0;
        Volatile.Write(ref _health, new CanHealth(status.Status,
            CanHealthDecoder.Zlg(status.Status, status.Tec, status.Rec, status.WarningLimit),
            status.Tec, status.Rec, now, "ZLG 控制器寄存器（TEC/REC）",
            last.ErrorReports + (error ? 1 : 0), error ? $"错误捕捉 {NumericDisplay.Raw(status.ErrorCapture, 2)}" : last.LastError, now));
    }
}
