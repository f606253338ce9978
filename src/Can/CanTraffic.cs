/*
 * Counts received and transmitted CAN frames with their estimated bit lengths, and turns them into
 * frame rates and bus-load ranges. Each Sample call reports only the span since the previous call
 * and then moves the baseline. Reset sets the bitrate and zeroes both totals and baselines.
 * CanHealthDecoder maps two kinds of adapter status values to one shared set of state names.
 */
using System;
using System.Diagnostics;

namespace ZalroDor.Can;

public sealed record CanHealth(uint? StatusCode, string State, int? Tec, int? Rec, DateTime? CounterTime, string CounterSource, long ErrorReports, string LastError, DateTime Updated);

public sealed record TrafficSample(double Seconds, double RxFps, double TxFps, double RxLoadMin, double RxLoadMax, double TxLoadMin, double TxLoadMax, long RxFrames, long TxSubmitted);

public sealed class CanTrafficMeter
{
    private readonly object _sync = new();
    /// <summary>
    /// Running totals and their _last snapshots from the previous sample; their difference gives
    /// the values for one interval.
    /// </summary>
    private long _rx, _tx, _rxMin, _rxMax, _txMin, _txMax, _lastRx, _lastTx, _lastRxMin, _lastRxMax, _lastTxMin, _lastTxMax;
    private long _time = Stopwatch.GetTimestamp();
    private int _bitrate = 500000;
    public void Reset(int bitrate)
    {
        lock (_sync)
        {
            _bitrate = bitrate;
            _rx = _tx = _rxMin = _rxMax = _txMin = _txMax = 0;
            _lastRx = _lastTx = _lastRxMin = _lastRxMax = _lastTxMin = _lastTxMax = 0;
            _time = Stopwatch.GetTimestamp();
        }
    }
    public static (int Minimum, int Maximum) FrameBits(bool extended, int dlc, bool remote = false)
    {
        if (dlc is < 0 or > 8) throw new ArgumentOutOfRangeException(nameof(dlc));
        // Stuffable bits are 34 for a standard frame or 54 for an extended one, plus the data
        // bits. The 13 fixed bits are never stuffed, and the worst case adds one bit per four
        // after the first. For standard DLC 8, stuffable is 98, giving a minimum of 111 and a
        // maximum of 135.
        var stuffable = (extended ? 54 : 34) + (remote ? 0 : dlc * 8);
        var minimum = stuffable + 13;
        return (minimum, minimum + (stuffable - 1) / 4);
    }
    public void Record(bool transmit, bool extended, int dlc, bool remote = false)
    {
        // FrameBits runs before the lock, so a bad DLC throws before any counter changes.
        var bits = FrameBits(extended, dlc, remote);
        lock (_sync)
        {
            if (transmit)
            {
                _tx++;
                _txMin += bits.Minimum;
                _txMax += bits.Maximum;
            }
            else
            {
                _rx++;
                _rxMin += bits.Minimum;
                _rxMax += bits.Maximum;
            }
        }
    }
    public TrafficSample Sample() => SampleAt(Stopwatch.GetTimestamp());
    internal TrafficSample SampleAt(long timestamp)
    {
        lock (_sync)
        {
            // The floor keeps two samples at the same timestamp from dividing by zero.
            var seconds = Math.Max(.000001, (timestamp - _time) / (double)Stopwatch.Frequency);
            var bits = seconds * _bitrate;
            // Load is interval bits / (seconds × bitrate) × 100. For example, 55 500 bits in 1 s
            // at 500 000 bit/s gives 11.1%. The last two fields are cumulative totals.
            var sample = new TrafficSample(seconds, (_rx - _lastRx) / seconds, (_tx - _lastTx) / seconds, (_rxMin - _lastRxMin) / bits * 100, (_rxMax - _lastRxMax) / bits * 100, (_txMin - _lastTxMin) / bits * 100, (_txMax - _lastTxMax) / bits * 100, _rx, _tx);
            _lastRx = _rx; _lastTx = _tx; _lastRxMin = _rxMin; _lastRxMax = _rxMax; _lastTxMin = _txMin; _lastTxMax = _txMax; _time = timestamp;
            return sample;
        }
    }
}

public static class CanHealthDecoder
{
    /// <summary>
    /// Bits are tested in priority order: 0x10, then 0x40000, then 0xC. Zero means normal, and any
    /// other value maps to an adapter error.
    /// </summary>
    public static string Pcan(uint status) => (status & 0x10) != 0 ? "Bus-Off" : (status & 0x40000) != 0 ? "Error Passive" : (status & 0xC) != 0 ? "Error Warning" : status == 0 ? "Error Active / 正常" : "适配器错误";
    /// <summary>
    /// Bit 128 wins first, then either counter at 128 or more. The result is a warning when bit 64
    /// is set or a counter reaches limit, e.g. tec 100 with limit 96.
    /// </summary>
    public static string Zlg(byte status, byte tec, byte rec, byte limit) => (status & 128) != 0 ? "Bus-Off" : tec >= 128 || rec >= 128 ? "Error Passive" : (status & 64) != 0 || tec >= limit || rec >= limit ? "Error Warning" : "Error Active / 正常";
}
