/*
 * Keeps one live summary row per identifier. Each logged frame goes to Update, which bumps the RX
 * or TX count, stores the latest data and description, and raises one change notification so the
 * bound grid refreshes every column.
 */
using System.ComponentModel;
using ZalroDor.Diagnostics;

namespace ZalroDor;

/// <summary>
/// 单个 ID 的唯一摘要行。长期接收日志时只更新其计数与最新载荷。
/// </summary>
public sealed class IdSummary : INotifyPropertyChanged
{
    /// <summary>上一次 RX 的本地时间，用于显示两次接收之间的真实间隔。</summary>
    private DateTime? _lastRx;

    public string Id { get; init; } = "";
    public string FrameType { get; init; } = "";
    public string Interval { get; private set; } = "--";
    public string Data { get; private set; } = "";
    public string Description { get; private set; } = "";

    /// <summary>DBC 筛选要求显示十进制数值，因此在表格绑定层转换而不修改原始日志。</summary>
    public string IdDecimal => NumericDisplay.DecimalId(Id);
    public string DataDecimal => NumericDisplay.DecimalBytes(Data);
    public string RxDisplay => NumericDisplay.Raw((ulong)RxCount, 2);
    public string TxDisplay => NumericDisplay.Raw((ulong)TxCount, 2);
    public long RxCount { get; private set; }
    public long TxCount { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only RX frames set the interval. The first RX leaves it at "--", and a clock step backwards
    /// shows 0.0 instead of a negative value.
    /// </summary>
    public void Update(LogRow row, DateTime timestamp)
    {
        if (row.Direction == "RX")
        {
            RxCount++;
            if (_lastRx is { } last)
                Interval = Math.Max(0, (timestamp - last).TotalMilliseconds).ToString("F1");
            _lastRx = timestamp;
        }
        else
        {
            TxCount++;
        }

        Data = row.Data;
        Description = row.Description;
        // A null property name tells bindings that all properties changed, which also refreshes
        // the computed decimal and count columns.
        PropertyChanged?.Invoke(this, new(null));
    }
}
