/*
 * Unit tests for the diagnostics helpers: per-interval rates and bus load from the traffic meter,
 * state names for PCAN and ZLG, LogCollection batching, and the per-ID summary built from log
 * rows.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using ZalroDor.Can;

namespace ZalroDor.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void CanTrafficMeter_ReportsRatesAndLoadPerInterval()
    {
        var meter = new CanTrafficMeter();
        // At 500000 bit/s over one second, dividing a bit count by 5000 gives it as a percentage
        // of the bus, which is how the loads below are checked.
        meter.Reset(500000);
        var start = Stopwatch.GetTimestamp();
        // This first sample only sets the interval start.
        meter.SampleAt(start);
        meter.Record(false, false, 8);
        meter.Record(true, true, 0);
        // The first argument marks transmit, so this records two received frames (one of them
        // remote) and one transmitted frame.
        meter.Record(false, false, 0, remote: true);
        // Nine data bytes are refused and not counted, since RxFrames stays 2 below.
        Assert.Throws<ArgumentOutOfRangeException>(() => meter.Record(false, false, 9));

        var sample = meter.SampleAt(start + Stopwatch.Frequency);
        Assert.Equal((1, 2, 1, 2, 1), (sample.Seconds, sample.RxFps, sample.TxFps, sample.RxFrames, sample.TxSubmitted));
        // In this test the 8-byte standard frame counts at least 111 bits and the empty remote
        // frame 47. The maximum allows 135 and 47 + 8.
        Assert.Equal((111 + 47) / 5000d, sample.RxLoadMin, 9);
        Assert.Equal((135 + 47 + 8) / 5000d, sample.RxLoadMax, 9);
        // The empty extended transmit frame spans 67 to 80 bits.
        Assert.Equal((67 / 5000d, 80 / 5000d), (sample.TxLoadMin, sample.TxLoadMax));
        var next = meter.SampleAt(start + 2 * Stopwatch.Frequency);
        // Rates and load restart at each sample, while RxFrames stays cumulative.
        Assert.Equal((0, 0, 2), (next.RxFps, next.RxLoadMax, next.RxFrames));
    }

    [Fact]
    public void CanHealthDecoder_NamesAdapterStates()
    {
        // Bus-Off outranks Error Passive (0x40010), and Error Passive outranks the warning bits
        // (0x40004).
        Assert.Equal(["Bus-Off", "Error Passive", "Error Warning", "Error Active / 正常", "适配器错误"],
            new uint[] { 0x40010, 0x40004, 0x8, 0, 0x20 }.Select(CanHealthDecoder.Pcan));
        Assert.Equal(["Bus-Off", "Error Passive", "Error Warning", "Error Warning", "Error Active / 正常"],
            new (byte Status, byte Tec, byte Rec)[] { (128, 0, 0), (0, 0, 128), (0, 96, 0), (64, 0, 0), (0, 95, 95) }.Select(state => CanHealthDecoder.Zlg(state.Status, state.Tec, state.Rec, 96)));
    }

    [Fact]
    public void LogCollection_BatchRaisesOneResetAfterChanges()
    {
        var log = new LogCollection();
        var actions = new List<NotifyCollectionChangedAction>();
        log.CollectionChanged += (_, e) => actions.Add(e.Action);
        // An empty batch raises nothing. A batch that adds rows raises one Reset instead of one
        // Add per row.
        using (log.Batch()) { }
        using (log.Batch())
        {
            log.Add(new LogRow("t", "RX", "0x6A0", "8", "00", ""));
            log.Add(new LogRow("t", "TX", "0x6A7", "1", "05", ""));
        }
        log.Add(new LogRow("t", "RX", "0x6A1", "2", "00 01", ""));
        Assert.Equal([NotifyCollectionChangedAction.Reset, NotifyCollectionChangedAction.Add], actions);
        Assert.Equal(3, log.Count);
    }

    [Fact]
    public void IdSummary_TracksRxIntervalAndTxCount()
    {
        var summary = new IdSummary { Id = "0x6A0" };
        var time = new DateTime(2026, 1, 1);
        summary.Update(new LogRow("t", "RX", "0x6A0", "8", "01", "a"), time);
        Assert.Equal("--", summary.Interval);
        summary.Update(new LogRow("t", "RX", "0x6A0", "8", "02", "b"), time.AddMilliseconds(25));
        summary.Update(new LogRow("t", "TX", "0x6A0", "8", "03", "c"), time.AddMilliseconds(90));
        // This RX row is stamped earlier than the earlier rows, and the expected interval is
        // "0.0", not a negative value. Data and Description come from the latest row.
        summary.Update(new LogRow("t", "RX", "0x6A0", "8", "04", "d"), time);
        Assert.Equal((3L, 1L, "0.0", "04", "d"), (summary.RxCount, summary.TxCount, summary.Interval, summary.Data, summary.Description));
    }
}
