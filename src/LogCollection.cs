/*
 * Holds log rows whose notifications can be held back. Batch starts suppression, and disposing the
 * returned scope ends it and publishes one reset if anything changed meanwhile.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;

namespace ZalroDor;

/// <summary>
/// 批量添加时只抑制多条逐项集合/属性通知，处理结束后发布一次重置。
/// 这不会改变日志内容或统计，用于避免 DataGrid 在大批量添加时重复测量造成卡死。
/// </summary>
public sealed class LogCollection : ObservableCollection<LogRow>
{
    private bool _batching, _changed;

    public IDisposable Batch()
    {
        _batching = true; _changed = false;
        return new BatchScope(this);
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (_batching) { _changed = true; return; }
        base.OnCollectionChanged(e);
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (!_batching) base.OnPropertyChanged(e);
    }

    private sealed class BatchScope(LogCollection owner) : IDisposable
    {
        public void Dispose()
        {
            // The flag must be cleared first, or the overrides would swallow the notifications
            // raised below.
            owner._batching = false;
            // An empty batch raises nothing.
            if (!owner._changed) return;
            owner.OnPropertyChanged(new(nameof(Count)));
            owner.OnPropertyChanged(new("Item[]"));
            owner.OnCollectionChanged(new(NotifyCollectionChangedAction.Reset));
        }
    }
}
