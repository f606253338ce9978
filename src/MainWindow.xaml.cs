/*
 * Runs the main window of a CAN test tool. It opens a ControlCAN or PCAN transport and sends
 * board, DAC, low-side, steering and brake command frames. Frames received from the current
 * transport are decoded into panel text, log rows, per-ID summaries and DBC signal values. Those
 * frames arrive on the adapter's thread through QueueFrame into a bounded concurrent queue, and
 * DrainFrames empties it on the UI thread every 50 ms, so decoding and UI state are only touched
 * from the dispatcher. Transmits go through Send, which logs them and stops the periodic senders
 * on failure. A 250 ms status timer ages telemetry, bus diagnostics, overview values and the DBC
 * grid into timed-out or historical states.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using ZalroDor.Can;
using ZalroDor.Diagnostics;

namespace ZalroDor;

public partial class MainWindow : Window
{
    // 这里只区分“分配给这些板卡消息ID的用途”。
    // 周期性独立上报帧可以随时出现；其他ID必须经过顶栏的显式发送按钮才会触发。
    private const uint HeartbeatId = 0x6A0;
    private const uint AdcId = 0x6A1;
    /// <summary>
    /// Decode reads this ID as two little-endian 16-bit wheel speeds in mm/s, shown as front-left
    /// and front-right.
    /// </summary>
    private const uint WheelSpeedId = 0x6A2;
    private const uint DacCommandId = 0x6A3;
    /// <summary>
    /// Board replies to DAC commands; Decode shows them and ObserveDac files them per channel for
    /// the overview.
    /// </summary>
    private const uint DacAckId = 0x6A4;
    private const uint AssiCommandId = 0x6A5;
    /// <summary>
    /// Carries the 15-way DALTEDOR input state and change masks; their bit order depends on the protocol
    /// version learned from the heartbeat.
    /// </summary>
    private const uint GpioId = 0x6A6;

    /// <summary>
    /// Created in InitializeDiagnostics, which the constructor calls right after
    /// InitializeComponent, so these are set before any handler can use them.
    /// </summary>
    private DispatcherTimer _receiveTimer = null!;
    private DispatcherTimer _steeringTimer = null!;
    private DispatcherTimer _brakeTimer = null!;
    private System.ComponentModel.ICollectionView _logView = null!;
    /// <summary>
    /// Null means the log shows every ID; otherwise MatchesFilter compares against the 3- and
    /// 8-digit hex spellings of this value.
    /// </summary>
    private uint? _filterId;
    /// <summary>
    /// Null means brake feedback is accepted from any extended ID whose first byte matches the
    /// node; DecodeActuator then labels the match as a candidate.
    /// </summary>
    private uint? _brakeRxId;
    private byte _brakeNode;
    /// <summary>
    /// Combo box indexes: 0 means all, 1 standard (or RX for direction), 2 extended (or TX).
    /// </summary>
    private int _filterType;
    private int _filterDirection;
    private long _rxCount;
    private long _txCount;
    /// <summary>
    /// Protocol version from heartbeat byte 1; stays null until a valid heartbeat, and GPIO masks
    /// use the v1 layout only when it equals 1.
    /// </summary>
    private byte? _daltedorVersion;
    private DateTime? _lastBrakeUtc;
    private DateTime? _lastSteeringUtc;
    private DateTime? _lastLowSideUtc;
    /// <summary>
    /// Snapshot of the periodic steering frame taken at start, so editing the boxes during a cycle
    /// does not change what is sent; _cycleData is null whenever no cycle runs.
    /// </summary>
    private uint _cycleId;
    private byte[]? _cycleData;
    private bool _cycleExtended;
    /// <summary>
    /// Brake poll frame built once when polling starts; StopBrakePoll nulls _pollData, and the
    /// timer tick stops itself when it finds it null.
    /// </summary>
    private uint _pollId;
    private byte[]? _pollData;
    /// <summary>
    /// Set only after a node-ID read (253) or change (254) command, so that a reply carrying
    /// function 0xFD or 0xFE from that node is accepted even if it differs from _brakeNode.
    /// </summary>
    private byte? _brakeExpectedNode;

    private readonly DispatcherTimer _holdTimer;
    private readonly ObservableCollection<IdSummary> _idRows = [];
    private readonly Dictionary<string, IdSummary> _ids = [];
    /// <summary>
    /// Filled from the adapter's receive callback and drained on the UI thread; _pendingCount
    /// tracks its length so QueueFrame can cap it without counting the queue.
    /// </summary>
    private readonly ConcurrentQueue<(object Sender, CanFrame Frame)> _pendingFrames = [];
    /// <summary>
    /// Starts equal to the SteeringRxBox default text "401" and changes only through
    /// ApplySteeringConfig_Click.
    /// </summary>
    private uint _steeringRxId = 0x401;
    private bool _brakeLittleEndian = true;
    private string _brakeFeedbackKind = "候选识别（未确认反馈 ID）";
    /// <summary>
    /// Periodic steering sends still owed after the current one; -1 means the cycle runs until
    /// stopped.
    /// </summary>
    private int _cycleRemaining = -1;
    private ICanTransport? _can;
    private bool _holdDac1;
    private bool _holdDac2;
    private readonly DispatcherTimer _statusTimer;
    private DateTime? _lastGpioUtc;
    private DateTime? _lastHeartbeatUtc;
    private ushort? _daltedorState;
    private ushort _daltedorChanged;
    /// <summary>
    /// True once the DALTEDOR cards have been rebuilt as timed out, so RefreshFreshness rebuilds them
    /// only once per timeout.
    /// </summary>
    private bool _daltedorStale;
    /// <summary>
    /// The transport the diagnostics panel last reset for; a different open transport triggers a
    /// fresh start of health, traffic and DBC state in RefreshMonitor.
    /// </summary>
    private ICanTransport? _monitorTransport;
    private CanHealth? _lastHealth;
    private TrafficSample? _lastTraffic;
    /// <summary>
    /// Environment.TickCount64 value (milliseconds) at which the next traffic sample may be taken,
    /// giving one sample per second.
    /// </summary>
    private long _nextTrafficSample;
    private double _peakRxLoad;
    /// <summary>
    /// Newest-first log rows, capped at 5000 in AddLog; Batch is used by DrainFrames to group a
    /// burst of inserts.
    /// </summary>
    private readonly LogCollection _rows = [];
    private DbcDatabase? _dbc;
    private readonly ObservableCollection<DbcSignalRow> _dbcRows = [];
    /// <summary>
    /// Latest decoded signal values per DBC message key with their UTC time; the grid renders from
    /// this, and RefreshDbcAge uses the time to mark values historical.
    /// </summary>
    private readonly Dictionary<(uint Id, bool Extended), (IReadOnlyList<DbcValue> Values, DateTime Time)> _dbcLatest = [];
    private long _dbcMatched;
    private string _dbcLastMatch = "等待新帧";
    private bool _monitorClosing;
    /// <summary>
    /// Last text per overview tile with its UTC time and the age in seconds after which
    /// OverviewValue marks it as timed out.
    /// </summary>
    private readonly Dictionary<string, (string Value, DateTime Time, double TimeoutSeconds)> _overviewValues = [];
    private readonly Dictionary<byte, string> _dacRequests = [];
    private readonly Dictionary<byte, string> _dacReplies = [];
    /// <summary>
    /// Set when the selected DBC message got new values; the grid redraw happens later in
    /// RefreshDbcAge instead of once per frame.
    /// </summary>
    private bool _dbcDirty;

    // SelectionChanged 会在 InitializeComponent 阶段就触发。
    // 如果在此处创建 Timer，会继续访问尚未构建的控件，从而让整个窗口直接启动失败。
    public MainWindow()
    {
        InitializeComponent();
        // The grid binds to _rows directly; the filtered default view created in
        // InitializeDiagnostics is the same view the grid uses.
        LogGrid.ItemsSource = _rows;
        InitializeDiagnostics();
        InitializeMonitor();
        // Hold timer resends held DAC values every 50 ms; it runs only while at least one hold is
        // on (see UpdateHoldTimer).
        _holdTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _holdTimer.Tick += HoldTimer_Tick;
        // Starts the DALTEDOR panel with the cards built for no known state; the overview tab binds to
        // this same ItemsSource.
        DaltedorItems.ItemsSource = DaltedorProtocol.CreateCards(null, 0, false);
        // 状态刷新只停用过期显示，不写CAN；软件无法确认外部电源是否真正恢复。
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _statusTimer.Tick += (_, _) => RefreshFreshness();
        _statusTimer.Start();
        // Fills ChannelBox for the default adapter, because the SelectionChanged handler skips
        // this while controls are still being built.
        UpdateAdapterControls();
        InitializeOverview();
    }

    private void InitializeDiagnostics()
    {
        _logView = CollectionViewSource.GetDefaultView(_rows);
        // The filter is re-evaluated on _logView.Refresh() in ApplyFilter_Click; changing the
        // filter fields alone does not re-filter existing rows.
        _logView.Filter = value => value is LogRow row && MatchesFilter(row);
        IdGrid.ItemsSource = _idRows;
        // Drains the receive queue at most 1000 frames per 50 ms tick, that is up to 20000 frames
        // per second into the UI.
        _receiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _receiveTimer.Tick += (_, _) => DrainFrames();
        _receiveTimer.Start();
        // No interval here; StartSteering sets 50 or 20 ms from SteeringPeriodBox before each
        // start.
        _steeringTimer = new DispatcherTimer();
        _steeringTimer.Tick += SteeringTimer_Tick;
        _brakeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // Any failed poll send, or a poll stopped elsewhere, ends polling on the next tick instead
        // of retrying.
        _brakeTimer.Tick += (_, _) =>
        {
            if (_pollData is null || !Send(_pollId, _pollData, "制动位置/电流查询", true)) StopBrakePoll();
        };
    }

    /// <summary>
    /// Resends the steering snapshot; the send label and extended flag follow whether the cycle is
    /// the baud-rate sequence or a normal command.
    /// </summary>
    private void SteeringTimer_Tick(object? sender, EventArgs e)
    {
        if (_cycleData is null || !Send(_cycleId, _cycleData, _cycleExtended ? "转向波特率设置" : "转向周期指令", _cycleExtended))
        {
            StopSteering();
            return;
        }
        // Counted cycles only: for 101 sends, StartSteering sends one and leaves 100, and the tick
        // that decrements it to 0 sends the last one and stops; -1 is never decremented.
        if (_cycleRemaining > 0 && --_cycleRemaining == 0)
        {
            StopSteering();
            SteeringCommandText.Text = "波特率设置序列已发送（101次）";
        }
    }

    /// <summary>
    /// Matches "0x6A1" or "0x000006A1" for a filter of 0x6A1, case-insensitively, so a standard and
    /// an extended frame with the same number both pass the ID test.
    /// </summary>
    private bool MatchesFilter(LogRow row) =>
        (_filterId is null
            || row.Id.Equals($"0x{_filterId.Value:X3}", StringComparison.OrdinalIgnoreCase)
            || row.Id.Equals($"0x{_filterId.Value:X8}", StringComparison.OrdinalIgnoreCase))
        && (_filterType == 0 || row.FrameType == (_filterType == 1 ? "标准" : "扩展"))
        && (_filterDirection == 0 || row.Direction == (_filterDirection == 1 ? "RX" : "TX"));

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // USBCAN-II 经 ControlCAN 使用设备索引；PCAN-Basic 为 USB 0-15。
            var usbDeviceIndex = 0u;
            var isPcan = AdapterBox.SelectedIndex == 1;
            if (!isPcan && !uint.TryParse(DeviceIndexBox.Text, out usbDeviceIndex))
                throw new InvalidOperationException("设备索引必须为非负整数。");

            // Clears all telemetry from a previous session before the new transport can deliver
            // frames.
            ResetTelemetry();
            _can = isPcan ? new PcanTransport() : new ControlCanTransport();
            // Handlers are attached before Open, so frames and errors raised during or right after
            // opening are not missed.
            _can.FrameReceived += Can_FrameReceived;
            _can.ReceiveError += Can_ReceiveError;
            _can.Open(usbDeviceIndex, (uint)ChannelBox.SelectedIndex, SelectedBitrate);
            RefreshMonitor();

            ConnectionText.Text = isPcan ? $"已连接：PCAN_USBBUS{ChannelBox.SelectedIndex + 1}" : $"已连接：USBCAN-II / CAN{ChannelBox.SelectedIndex + 1}";
            ConnectionText.Foreground = (System.Windows.Media.Brush)FindResource("SuccessBrush");
            ConnectButton.IsEnabled = false;
            DisconnectButton.IsEnabled = true;
            AdapterBox.IsEnabled = ChannelBox.IsEnabled = BitrateBox.IsEnabled = DeviceIndexBox.IsEnabled = false;
            AddLog("SYS", "-", [], $"已连接，{SelectedBitrate} kbit/s 正常模式；未自动发送命令。");
        }
        catch (Exception ex)
        {
            // On any failure Disconnect disposes the partly opened transport and restores the
            // controls to the disconnected state.
            Disconnect();
            ShowError(ex.Message);
        }
    }

    private void DisconnectButton_Click(object sender, RoutedEventArgs e) => Disconnect();

    private void AdapterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ChannelBox is still null when this fires during InitializeComponent; the constructor
        // calls UpdateAdapterControls afterwards.
        if (ChannelBox is not null) UpdateAdapterControls();
    }

    private void UpdateAdapterControls()
    {
        var pcan = AdapterBox.SelectedIndex == 1;
        ChannelBox.Items.Clear();
        // PCAN offers 16 USB buses, ControlCAN two channels; the selection is reset to the first
        // entry on every switch.
        for (var index = 1; index <= (pcan ? 16 : 2); index++)
            ChannelBox.Items.Add(pcan ? $"PCAN_USBBUS{index}" : $"CAN{index}");
        ChannelBox.SelectedIndex = 0;
        DeviceIndexLabel.Visibility = DeviceIndexBox.Visibility = pcan ? Visibility.Collapsed : Visibility.Visible;
        AdapterHintText.Text = pcan ? "PCAN-Basic x86 · 经典 CAN" : "ControlCAN x86 · 正常模式 / 自动 ACK";
    }

    private void SendDac1Once_Click(object sender, RoutedEventArgs e) => SendDacOnce(1, Dac1Box);

    private void SendDac2Once_Click(object sender, RoutedEventArgs e) => SendDacOnce(2, Dac2Box);

    /// <summary>
    /// Parse errors from ReadVolts and send errors both end in ShowError; Send has already shown
    /// its own error and returned false.
    /// </summary>
    private void SendDacOnce(byte channel, TextBox box)
    {
        try
        {
            SendDac(channel, ReadVolts(box));
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void HoldDac1Button_Click(object sender, RoutedEventArgs e)
    {
        // Only turning a hold on is validated; turning it off always succeeds, even when
        // disconnected.
        if (!_holdDac1 && !CanStartHold(Dac1Box)) return;
        _holdDac1 = !_holdDac1;
        HoldDac1Button.Content = _holdDac1 ? "停止保持" : "开始保持";
        UpdateHoldTimer();
    }

    private void HoldDac2Button_Click(object sender, RoutedEventArgs e)
    {
        if (!_holdDac2 && !CanStartHold(Dac2Box)) return;
        _holdDac2 = !_holdDac2;
        HoldDac2Button.Content = _holdDac2 ? "停止保持" : "开始保持";
        UpdateHoldTimer();
    }

    /// <summary>
    /// Checks the connection and the voltage text once before a hold starts; on failure it stops
    /// all periodic senders and reports the error.
    /// </summary>
    private bool CanStartHold(TextBox box)
    {
        try
        {
            if (_can is null || !_can.IsOpen) throw new InvalidOperationException("请先连接 CAN。");
            ReadVolts(box); // 启动前先验证数值格式，避免定时器持续产生相同错误。
            return true;
        }
        catch (Exception ex)
        {
            StopHold();
            StopSteering();
            StopBrakePoll();
            ShowError(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds a new array on each access; index 0 to 4 map to mask bits 0 to 4 (DB1 to DB5).
    /// </summary>
    private CheckBox[] LowSideBoxes => [Db1Box, Db2Box, Db3Box, Db4Box, Db5Box];

    private void ApplyLowSide_Click(object sender, RoutedEventArgs e)
    {
        SendLowSide(DaltedorProtocol.EncodeLowSide(LowSideBoxes.Select(box => box.IsChecked == true).ToArray()));
    }

    /// <summary>
    /// Mask 0b11111 switches all five outputs on.
    /// </summary>
    private void AllLowSideOn_Click(object sender, RoutedEventArgs e) => SendLowSide(0b11111);

    private void AllLowSideOff_Click(object sender, RoutedEventArgs e) => SendLowSide(0);

    /// <summary>
    /// On success the checkboxes and status text are updated through Send's call to
    /// RecordLowSideCommand; only failure is handled here.
    /// </summary>
    private void SendLowSide(byte mask)
    {
        var sent = Send(DaltedorProtocol.LowSideId, [mask], $"低边指令：{DescribeLowSide(mask)}");
        if (!sent) LowSideCommandText.Text = "发送失败 · 实际输出未知";
    }

    /// <summary>
    /// Mask 0b00101 gives "DB1 开 / DB2 关 / DB3 开 / DB4 关 / DB5 关".
    /// </summary>
    private static string DescribeLowSide(byte mask) =>
        string.Join(" / ", Enumerable.Range(0, 5).Select(i => $"DB{i + 1} {((mask & (1 << i)) != 0 ? "开" : "关")}"));

    /// <summary>
    /// Mirrors a sent mask into the checkboxes, including masks sent as manual frames, so the boxes
    /// show the last command rather than the board's GPIO feedback.
    /// </summary>
    private void RecordLowSideCommand(byte mask)
    {
        for (var index = 0; index < 5; index++)
            LowSideBoxes[index].IsChecked = (mask & (1 << index)) != 0;
        LowSideCommandText.Text = $"已发送 {NumericDisplay.Raw(mask, 2)} · 未确认";
    }

    /// <summary>
    /// Reads both text boxes on every tick, so edits while holding take effect within 50 ms; a bad
    /// value stops both holds at once.
    /// </summary>
    private void HoldTimer_Tick(object? sender, EventArgs e)
    {
        try
        {
            if (_holdDac1 && !SendDac(1, ReadVolts(Dac1Box))) StopHold();
            if (_holdDac2 && !SendDac(2, ReadVolts(Dac2Box))) StopHold();
        }
        catch (Exception ex) { _holdDac1 = _holdDac2 = false; HoldDac1Button.Content = HoldDac2Button.Content = "开始保持"; UpdateHoldTimer(); ShowError(ex.Message); }
    }

    /// <summary>
    /// The XAML buttons carry tags "0" to "4"; a tag that is not a byte is ignored without sending.
    /// </summary>
    private void Assi_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string text } && byte.TryParse(text, out var value))
            Send(AssiCommandId, [value], $"ASSI 状态={value}");
    }

    private void SendRaw_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // "0x1A2" and "1a2" both parse to 0x1A2; the ID is not range-checked here.
            var id = uint.Parse(RawIdBox.Text.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            // Data bytes may be separated by spaces, commas or semicolons; empty text sends a
            // zero-length frame, and any invalid byte aborts the send with a format error.
            var data = string.IsNullOrWhiteSpace(RawDataBox.Text) ? [] : RawDataBox.Text
                .Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries)
                .Select(static x => byte.Parse(x.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
                .ToArray();
            Send(id, data, "手工帧", RawExtendedBox.IsChecked == true);
        }
        catch (Exception ex) { ShowError("手工帧格式错误：" + ex.Message); }
    }

    /// <summary>
    /// 2500 mV is 0x09C4, so DAC1 at 2.5 V sends 01 C4 09.
    /// </summary>
    private bool SendDac(byte dac, ushort millivolts)
    {
        // 命令数据：DAC编号、毫伏低字节、高字节。
        return Send(DacCommandId, [dac, (byte)(millivolts & 0xFF), (byte)(millivolts >> 8)], $"DAC{dac}={millivolts} mV");
    }

    /// <summary>
    /// Central transmit path: sends, logs with decoded meaning, records DAC and low-side commands
    /// for the overview and checkboxes, and returns false on any error.
    /// </summary>
    private bool Send(uint id, byte[] data, string description, bool extended = false)
    {
        try
        {
            if (_can is null || !_can.IsOpen) throw new InvalidOperationException("请先连接 CAN。 ");

            if (extended)
            {
                _can.SendExtended(id, data);
            }
            else
            {
                _can.SendStandard(id, data);
            }
            // Decoding the outgoing frame with the same routine as received frames keeps TX log
            // text comparable with RX text.
            var semantic = DescribeCommand(id, data, extended);
            AddLog("TX", extended ? $"0x{id:X8}" : $"0x{id:X3}", data, string.IsNullOrEmpty(semantic) ? description : $"{description} / {semantic}", extended: extended);
            ObserveDac(id, data, extended, "TX");
            if (!extended && id == DaltedorProtocol.LowSideId && data.Length == 1 && data[0] <= 0b11111)
                RecordLowSideCommand(data[0]);
            return true;
        }
        catch (Exception ex)
        {
            // Send is called from the hold, steering and brake timers; stopping them all on
            // failure keeps each tick from raising another error dialog.
            StopHold();
            StopSteering();
            StopBrakePoll();
            ShowError(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Tries the invariant culture first and then the current culture, so "2.5" works everywhere
    /// and "2,5" works where comma is the decimal separator. Group separators are not accepted, so
    /// the invariant culture cannot read "2,5" as 25.
    /// </summary>
    private static ushort ReadVolts(TextBox box)
    {
        const NumberStyles style = NumberStyles.Number & ~NumberStyles.AllowThousands;
        if (!decimal.TryParse(box.Text, style, CultureInfo.InvariantCulture, out var volts)
            && !decimal.TryParse(box.Text, style, CultureInfo.CurrentCulture, out volts))
            throw new InvalidOperationException("DAC 电压必须是 0 - 5 V 的数值。");
        if (volts < 0 || volts > 5) throw new InvalidOperationException("DAC 电压范围为 0 - 5 V。");

        // Rounds to the nearest millivolt, halves away from zero: 1.2345 V gives 1235 mV; the 0 to
        // 5 V range keeps the result within 0 to 5000.
        return (ushort)Math.Round(volts * 1000m, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Runs on the adapter's receive thread, so it only enqueues; all UI work waits for
    /// DrainFrames.
    /// </summary>
    private void Can_FrameReceived(object? sender, CanFrame frame)
    {
        QueueFrame(sender, frame);
    }

    private void Can_ReceiveError(object? sender, string error)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Errors from a transport that has already been replaced or disconnected are ignored
            // once they reach the UI thread.
            if (sender != _can) return;
            Disconnect();
            ShowError("接收异常：" + error);
        }));
    }

    private int _pendingCount;
    private long _droppedFrames;

    /// <summary>
    /// Caps the queue at 20000 frames: the increment reserves a slot, and when over the cap it is
    /// undone and the frame is counted as dropped.
    /// </summary>
    private void QueueFrame(object? sender, CanFrame frame)
    {
        if (Interlocked.Increment(ref _pendingCount) > 20000)
        {
            Interlocked.Decrement(ref _pendingCount);
            Interlocked.Increment(ref _droppedFrames);
            return;
        }

        _pendingFrames.Enqueue((sender!, frame));
    }

    /// <summary>
    /// Runs every 50 ms on the UI thread, handles up to 1000 frames per tick and leaves the rest
    /// for later ticks.
    /// </summary>
    private void DrainFrames()
    {
        using (_rows.Batch())
        {
            for (var index = 0; index < 1000 && _pendingFrames.TryDequeue(out var item); index++)
            {
                Interlocked.Decrement(ref _pendingCount);
                // Frames still queued from an earlier or disposed transport are discarded, though
                // the pending count is still decremented.
                if (item.Sender == _can)
                {
                    var transport = _can;
                    if (transport is null || !transport.IsOpen) continue;
                    var frame = item.Frame;
                    AddLog("RX", frame.IsExtended ? $"0x{frame.Id:X8}" : $"0x{frame.Id:X3}",
                        frame.Data, Decode(frame), frame.Timestamp, frame.IsExtended);
                }
            }
        }

        // The count shown is the pending counter, which may briefly include frames reserved but
        // not yet enqueued.
        TrafficText.Text = $"RX {_rxCount:N0} / TX {_txCount:N0} · 保留 {_rows.Count:N0} 条 · ID {_ids.Count} · 队列 {Volatile.Read(ref _pendingCount):N0} · 队列溢出丢弃 {Interlocked.Read(ref _droppedFrames):N0}";
    }

    /// <summary>
    /// Decides a frame's meaning in a fixed order: echoes of command IDs first, then configured
    /// actuator feedback, then extended frames, then the board's own IDs, and updates the matching
    /// panels along the way.
    /// </summary>
    private string Decode(CanFrame frame)
    {
        var data = frame.Data;
        var description = DescribeCommand(frame.Id, data, frame.IsExtended);
        if (IsObservedCommand(frame))
        {
            ObserveDac(frame.Id, data, frame.IsExtended, "RX");
            return description;
        }

        var actuator = DecodeActuator(frame);
        if (actuator is not null) return actuator;
        if (frame.IsExtended) return description.Length > 0 ? description : "未定义扩展帧";

        switch (frame.Id)
        {
            // Only an 8-byte heartbeat with the expected first byte and protocol 1 or 2 is
            // accepted; other frames on this ID fall through to the generic description.
            case HeartbeatId when data.Length == 8 && data[0] == 0xA1 && data[1] is 1 or 2:
                // 协议版本变化时旧的 GPIO 采样按新位序解释会出错，先清除。
                if ((_daltedorVersion is not null && _daltedorVersion != data[1])
                    || (_daltedorVersion is null && data[1] == 1 && _daltedorState is not null))
                {
                    _daltedorState = null; _lastGpioUtc = null; _daltedorChanged = 0;
                    DaltedorItems.ItemsSource = DaltedorProtocol.CreateCards(null, 0, false);
                    DaltedorSummaryText.Text = "协议版本变化，等待新的 GPIO 采样";
                }
                _daltedorVersion = data[1];
                _lastHeartbeatUtc = DateTime.UtcNow;
                BoardStatusText.Text = "板卡：在线 · 心跳正常";
                // Fields are little-endian: bytes 2-3 a 16-bit sequence number and bytes 4-7 a
                // 32-bit run time in milliseconds.
                var heartbeat = $"板号 {NumericDisplay.Raw(data[0], 2)}\n协议 {NumericDisplay.Raw(data[1], 2)}\n序号 {NumericDisplay.Raw(U16(data, 2), 4)}\n运行 {NumericDisplay.Raw(U32(data, 4), 8)} ms";
                HeartbeatValue.Text = heartbeat;
                ObserveValue("heartbeat", heartbeat, 1);
                return description;
            // The 2-byte value is millivolts: 0x0DAC (3500) shows as 3.500 V.
            case AdcId when data.Length == 2:
                var adc = $"{U16(data, 0) / 1000d:F3} V\n原值 {NumericDisplay.Raw(U16(data, 0), 4)} mV";
                AdcValue.Text = adc;
                ObserveValue("adc", adc, 3);
                return description;
            // Each 16-bit value is mm/s: 1500 shows as 1.500 m/s.
            case WheelSpeedId when data.Length == 4:
                var wheels = $"左前 {U16(data, 0) / 1000d:F3} m/s [{NumericDisplay.Raw(U16(data, 0), 4)} mm/s]\n右前 {U16(data, 2) / 1000d:F3} m/s [{NumericDisplay.Raw(U16(data, 2), 4)} mm/s]";
                WheelSpeedValue.Text = wheels;
                ObserveValue("wheels", wheels, 3);
                return description;
            // The reply text is returned as the log description even when TryReply fails, but the
            // panel and overview change only on success.
            case DacAckId:
                if (DacProtocol.TryReply(data, out _, out var replyText))
                {
                    DacAckValue.Text = replyText;
                    ObserveDac(frame.Id, data, false, "RX");
                }
                return replyText;
            // GPIO masks decoded before any heartbeat use the v2 layout, because _daltedorVersion == 1
            // is false while it is null.
            case GpioId when data.Length == 8:
                _daltedorState = DaltedorProtocol.NormalizeMask(U16(data, 0), _daltedorVersion == 1);
                _daltedorChanged = DaltedorProtocol.NormalizeMask(U16(data, 2), _daltedorVersion == 1);
                _lastGpioUtc = DateTime.UtcNow;
                _daltedorStale = false;
                DaltedorItems.ItemsSource = DaltedorProtocol.CreateCards(_daltedorState, _daltedorChanged, false);
                // With 15 inputs, a state of 0x0007 gives 3 high and 12 low; the change mask
                // counts bits flipped in the board's last cycle.
                var high = System.Numerics.BitOperations.PopCount((uint)_daltedorState.Value);
                var changed = System.Numerics.BitOperations.PopCount((uint)_daltedorChanged);
                DaltedorSummaryText.Text = $"15 路已更新   ·   高电平 {high}   /   低电平 {15 - high}   /   本周期变化 {changed}";
                RefreshFreshness();
                // The label records which bit layout was applied, so the raw values can be read
                // back correctly.
                var layout = _daltedorVersion == 1 ? "v1 PD→IN" : _daltedorVersion == 2 ? "v2 IN" : "未收心跳，暂按v2";
                GpioValue.Text = $"{layout} 状态 {NumericDisplay.Raw(U16(data, 0), 4)} / 变化 {NumericDisplay.Raw(U16(data, 2), 4)} / 时间 {NumericDisplay.Raw(U32(data, 4), 8)} ms";
                return description;
            // Low-side feedback: the upper three bits of bytes 0 and 1 must be clear, so both fit
            // the 5-output mask (0 to 0x1F).
            case 0x6A8 when data.Length == 8 && (data[0] & 0xE0) == 0 && (data[1] & 0xE0) == 0:
                _lastLowSideUtc = DateTime.UtcNow;
                LowSideFeedbackText.Text = $"GPIO {NumericDisplay.Raw(data[0], 2)}\n指令 {NumericDisplay.Raw(data[1], 2)}\n序号 {NumericDisplay.Raw(U16(data, 2), 4)} / 时间 {NumericDisplay.Raw(U32(data, 4), 8)} ms（GPIO锁存）";
                ObserveValue("low", BoardTranslation.Describe(frame.Id, data, false), 3);
                return description;
        }

        // Reached for IDs with no branch or for board frames whose length or first bytes did not
        // match.
        return description.Length > 0 ? description : "未定义帧或 DLC / 字段不符";
    }

    /// <summary>
    /// Little-endian: bytes 34 12 give 0x1234.
    /// </summary>
    private static ushort U16(byte[] data, int offset) => (ushort)(data[offset] | data[offset + 1] << 8);

    /// <summary>
    /// Little-endian: bytes 78 56 34 12 give 0x12345678.
    /// </summary>
    private static uint U32(byte[] data, int offset) =>
        data[offset] | (uint)data[offset + 1] << 8 | (uint)data[offset + 2] << 16 | (uint)data[offset + 3] << 24;

    /// <summary>
    /// Builds the text for a frame from its ID, data and type only; it reads configured IDs from
    /// the text boxes each time, so edits there change how later frames are labelled.
    /// </summary>
    private string DescribeCommand(uint id, byte[] data, bool extended)
    {
        // All standard IDs 0x6A0 to 0x6A8 go to BoardTranslation, which is told whether the v1
        // GPIO layout applies.
        if (!extended && id is >= HeartbeatId and <= 0x6A8)
            return BoardTranslation.Describe(id, data, _daltedorVersion == 1) +
                (id == GpioId && _daltedorVersion is null ? " / 未收到心跳，暂按 v2 位序解释" : "");

        // Steering commands are recognised on 0x469, 0x101 or the ID currently typed in
        // SteeringTxBox, and only with 8 bytes; other lengths fall to the DLC message below.
        if (!extended && (id == 0x469 || id == 0x101 || uint.TryParse(
                SteeringTxBox.Text.Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var configuredSteeringId) && id == configuredSteeringId) &&
            data.Length == 8)
        {
            // Byte 7 must equal the XOR of bytes 0 to 6; a mismatch is reported without decoding
            // the fields.
            if (SteeringProtocol.Xor(data.AsSpan(0, 7)) != data[7]) return "转向控制 XOR 错误";
            // Angle is big-endian bytes 3-4 minus 1024 and speed is byte 6 times 6: bytes 04 64
            // give 1124, so 100°, and byte 6 = 20 gives 120 rpm.
            return $"转向控制请求：{SteeringProtocol.Mode(data[0])} [{NumericDisplay.Raw(data[0], 2)}] / 目标角 {(data[3] << 8 | data[4]) - 1024}° [原值 {NumericDisplay.Raw((ulong)(data[3] << 8 | data[4]), 4)}] / 速度 {data[6] * 6} rpm [原值 {NumericDisplay.Raw(data[6], 2)}] / {(data[5] == 0x55 ? "请求角度对中" : data[5] == 0 ? "不请求对中" : "未知对中请求")} [{NumericDisplay.Raw(data[5], 2)}] / XOR 通过";
        }

        // Baud-rate request: byte 1 chooses 125, 250 or 500 kbit/s for codes 1 to 3, and bytes 2
        // to 6 must be zero.
        if (extended && id == 0x101A123C && data.Length == 8)
            return (data[0] != 0x90 || data.Skip(2).Take(5).Any(static b => b != 0))
                ? "转向波特率设置请求格式不符（命令应为 90，保留位应为 0）"
                : $"转向波特率设置请求 / {data[1] switch { 1 => "125 kbit/s", 2 => "250 kbit/s", 3 => "500 kbit/s", _ => "未知速率" }} / 速率码 {NumericDisplay.Raw(data[1], 2)} / 命令 {NumericDisplay.Raw(data[0], 2)} / XOR {(SteeringProtocol.Xor(data.AsSpan(0, 7)) == data[7] ? "通过" : "错误")}";

        // Any extended frame on the brake TX ID is described as a request, using the configured
        // byte order.
        if (extended && uint.TryParse(BrakeTxIdBox.Text.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var brakeTxId) && id == brakeTxId)
        {
            BrakeProtocol.TryRequest(data, _brakeLittleEndian, out var brakeRequest);
            return brakeRequest;
        }

        // Reached only when a steering command ID carries other than 8 bytes, since the 8-byte
        // case returned above.
        if (!extended && (id == 0x101 || id == 0x469 || uint.TryParse(SteeringTxBox.Text.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var steeringTxId) && id == steeringTxId))
            return "转向控制请求 DLC 应为 8";

        if (extended && id == 0x101A123C)
            return "转向波特率设置请求 DLC 应为 8";

        // Steering feedback is also parsed on 0x111 and 0x401 when they are not the configured ID,
        // and is marked as parsed only.
        if (!extended && (id == 0x111 || id == 0x401 || id == _steeringRxId))
        {
            SteeringProtocol.TryFeedback(data, out var steering);
            return $"转向反馈 / {steering}{(id == _steeringRxId ? "" : " / 仅解析，非当前接收 ID")}";
        }

        if (extended && id == _brakeRxId)
        {
            BrakeProtocol.TryFeedback(data, _brakeLittleEndian, out var brakeFeedback);
            return $"制动反馈 / {brakeFeedback}";
        }

        // An empty result lets callers substitute their own label.
        return "";
    }

    /// <summary>
    /// Adds one newest-first log row, appends DBC signal text for RX and TX frames, trims the log
    /// to 5000 rows and updates the per-ID summary.
    /// </summary>
    private void AddLog(string direction, string id, byte[] data, string description, DateTime? timestamp = null, bool extended = false)
    {
        var time = timestamp ?? DateTime.Now;
        // SYS and ERR rows use "-" as ID, so they are never looked up in the DBC.
        if (direction is "RX" or "TX" && uint.TryParse(id.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var numericId))
        {
            var dbc = DecodeDbc(numericId, extended, data, direction, time);
            if (dbc.Length != 0) description = description + " / " + dbc;
        }

        var row = new LogRow(time.ToString("HH:mm:ss.fff"), direction, id, data.Length.ToString(),
            BitConverter.ToString(data).Replace('-', ' '), description, extended ? "扩展" : "标准");
        // Insertion at the front keeps the newest row on top; trimming removes from the end, so
        // the oldest rows go first.
        _rows.Insert(0, row);
        while (_rows.Count > 5000) _rows.RemoveAt(_rows.Count - 1);
        UpdateIdSummary(row, time);
    }

    /// <summary>
    /// Counts RX and TX rows and keeps one summary row per frame type and ID.
    /// </summary>
    private void UpdateIdSummary(LogRow row, DateTime timestamp)
    {
        if (row.Direction is not ("RX" or "TX")) return;
        if (row.Direction == "RX") _rxCount++; else _txCount++;

        // The key joins frame type and ID text, so a standard and an extended frame with the same
        // number get separate rows.
        var key = row.FrameType + row.Id;
        if (!_ids.TryGetValue(key, out var existing))
        {
            // At 2048 IDs the first-created summary row is evicted to make room, whatever its
            // recent traffic.
            if (_ids.Count == 2048)
            {
                var old = _idRows[0]; _idRows.RemoveAt(0); _ids.Remove(old.FrameType + old.Id);
            }
            existing = new IdSummary { Id = row.Id, FrameType = row.FrameType };
            _ids.Add(key, existing);
            _idRows.Add(existing);
        }
        existing.Update(row, timestamp);
    }

    private void ApplyFilter_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Accepts IDs up to 0x1FFFFFFF; a bad value shows an error and leaves the previous
            // filter active.
            _filterId = string.IsNullOrWhiteSpace(FilterIdBox.Text)
                ? null : Hex(FilterIdBox, 0x1FFFFFFF);
            _filterType = FilterTypeBox.SelectedIndex;
            _filterDirection = FilterDirectionBox.SelectedIndex;
            _logView.Refresh();
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void ResetFilter_Click(object sender, RoutedEventArgs e)
    {
        FilterIdBox.Clear();
        FilterTypeBox.SelectedIndex = FilterDirectionBox.SelectedIndex = 0;
        ApplyFilter_Click(sender, e);
    }

    /// <summary>
    /// Filters on the clicked ID and its frame type (index 2 extended, 1 standard) in both
    /// directions.
    /// </summary>
    private void IdGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (IdGrid.SelectedItem is not IdSummary row) return;
        FilterIdBox.Text = row.Id;
        FilterTypeBox.SelectedIndex = row.FrameType == "扩展" ? 2 : 1;
        FilterDirectionBox.SelectedIndex = 0;
        ApplyFilter_Click(sender, e);
    }

    /// <summary>
    /// Also resets the dropped-frame count shown in the traffic line and the diagnostics tab.
    /// </summary>
    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        _rows.Clear(); _ids.Clear(); _idRows.Clear(); _rxCount = _txCount = 0;
        Interlocked.Exchange(ref _droppedFrames, 0);
    }

    /// <summary>
    /// Exports only rows that pass the current filter, in view order (newest first), as UTF-8 with
    /// a byte order mark and every field quoted.
    /// </summary>
    private void ExportLog_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV 文件|*.csv",
            FileName = $"CAN-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var lines = new List<string> { "时间,方向,ID HEX,ID DEC,帧型,DLC HEX/DEC,数据 HEX,数据 DEC,解析" };
            lines.AddRange(_logView.Cast<LogRow>().Select(r => string.Join(",", new[] { r.Time, r.Direction, r.Id, r.IdDecimal, r.FrameType, r.DlcDisplay, r.Data, r.DataDecimal, r.Description }.Select(CsvQuote))));
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        }
        catch (Exception ex) { ShowError("导出失败：" + ex.Message); }
    }

    /// <summary>
    /// Reads brake feedback ID, node (0 to 0xFD) and byte order; a parse error throws before any
    /// field changes.
    /// </summary>
    private bool ReadBrakeConfig()
    {
        var rxId = string.IsNullOrWhiteSpace(BrakeRxIdBox.Text) ? (uint?)null : Hex(BrakeRxIdBox, 0x1FFFFFFF);
        var node = (byte)Hex(BrakeNodeBox, 0xFD);
        // Any change in ID, node or byte order clears brake telemetry, so feedback decoded under
        // the old settings is not shown under the new ones.
        var changed = rxId != _brakeRxId || node != _brakeNode || (BrakeEndianBox.SelectedIndex == 0) != _brakeLittleEndian;
        _brakeRxId = rxId; _brakeNode = node; _brakeLittleEndian = BrakeEndianBox.SelectedIndex == 0;
        // 旧ID的反馈不能在新ID或新字节序下继续展示。
        if (changed) ResetBrakeTelemetry();
        return true;
    }

    private void ApplyBrakeConfig_Click(object sender, RoutedEventArgs e)
    {
        // Polling stops first because the poll frame was built with the previous node and byte
        // order.
        try { StopBrakePoll(); ReadBrakeConfig(); BrakeStatusText.Text = "配置已应用，等待新反馈"; }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void ApplySteeringConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Parsed before anything changes, so an invalid ID leaves the running cycle and the
            // old receive ID in place.
            var rxId = Hex(SteeringRxBox, 0x7FF);
            StopSteering();
            _steeringRxId = rxId; _lastSteeringUtc = null;
            _overviewValues.Remove("steering");
            SteeringFeedbackText.Text = "--";
            SteeringStatusText.Text = "反馈 ID 已应用，等待新反馈";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private bool Confirm(string text)
    {
        return MessageBox.Show(this, text, "执行器参数设置", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Sends one brake command chosen by the button tag, taking its parameters from the text boxes
    /// with per-function ranges.
    /// </summary>
    private void Brake_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string text } || !byte.TryParse(text, out var function)) return;
        try
        {
            // Refreshes node and byte order from the boxes, so the command uses what is currently
            // typed even without pressing apply.
            RequireConnected(); ReadBrakeConfig();
            var id = Hex(BrakeTxIdBox, 0x1FFFFFFF); var node = _brakeNode;
            // Position and speed for 1, current for 3, P/I/D for 5, center for 8, rate-code index
            // 0 to 3 for 9; other functions send no parameters.
            var parameters = function switch
            {
                1 => new[] { Number(BrakePositionBox, 0, 32767), Number(BrakeSpeedBox, 0, 1280) },
                3 => new[] { Number(BrakeCurrentBox, 0, 65535) },
                5 => new[] { Number(BrakePBox, 0, 65535), Number(BrakeIBox, 0, 65535), Number(BrakeDBox, 0, 65535) },
                8 => new[] { Number(BrakeCenterBox, 0, 1000) },
                9 => new[] { BrakeBaudBox.SelectedIndex },
                _ => Array.Empty<int>()
            };
            // Node read and change commands require the single-device checkbox; the read goes to
            // node 254, and the change to the node from BrakeNewNodeBox.
            if (function is 253 or 254)
            {
                if (BrakeSingleBox.IsChecked != true) throw new InvalidOperationException("读取/修改节点 ID 需要先确认仅连接一台舵机。");
                node = function == 253 ? (byte)254 : (byte)Hex(BrakeNewNodeBox, 0xFD);
            }
            var data = BrakeProtocol.Command(node, function, _brakeLittleEndian, parameters);
            // 会改变执行器配置的命令先停止周期查询，再请求确认。
            if (function is 3 or 5 or 8 or 9 or 252 or 254)
            {
                StopBrakePoll();
                if (!Confirm($"向制动节点 0x{node:X2} 发送“{BrakeProtocol.CommandName(function)}”？\n数据：{NumericDisplay.Bytes(data)}\n确认参数和连接对象正确；修改波特率/ID 后需同步接收配置。")) return;
            }
            // Only a successful send arms _brakeExpectedNode, and any other function clears it.
            if (Send(id, data, "制动 " + BrakeProtocol.CommandName(function), true))
            {
                _brakeExpectedNode = function is 253 or 254 ? node : null;
                BrakeCommandText.Text = $"{DateTime.Now:HH:mm:ss.fff} 已发送 {BrakeProtocol.CommandName(function)} ·  {NumericDisplay.Bytes(data)}";
            }
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void RequireConnected()
    {
        if (_can is null || !_can.IsOpen) throw new InvalidOperationException("请先连接 CAN。");
    }

    /// <summary>
    /// The button toggles: the first press sends one position/current query at once, and the timer
    /// repeats it every 200 ms.
    /// </summary>
    private void BrakePoll_Click(object sender, RoutedEventArgs e)
    {
        if (_brakeTimer.IsEnabled) { StopBrakePoll(); return; }
        try
        {
            RequireConnected(); ReadBrakeConfig();
            _pollId = Hex(BrakeTxIdBox, 0x1FFFFFFF);
            _pollData = BrakeProtocol.Command(_brakeNode, 0x07, _brakeLittleEndian);
            // A failed first send leaves the timer off; Send has already reported the error.
            if (!Send(_pollId, _pollData, "制动位置/电流查询", true)) return;
            _brakeTimer.Start(); BrakePollButton.Content = "停止周期查询";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Null-conditional because CanStartHold and Send may call this from any state.
    /// </summary>
    private void StopBrakePoll()
    {
        _brakeTimer?.Stop(); _pollData = null; BrakePollButton.Content = "开始 200 ms 查询";
    }

    /// <summary>
    /// Builds an 8-byte steering command from the boxes; forced modes (mechanical, assist, center)
    /// send angle 0 and ignore the angle box.
    /// </summary>
    private byte[] ReadSteeringCommand(byte? forcedMode = null, bool center = false)
    {
        var modes = new byte[] { 0x00, 0x10, 0x20 };
        var limit = Number(SteeringLimitBox, 1, 1024);
        // The angle must lie within ±limit, where the limit itself is 1 to 1024, so a limit of 300
        // accepts -300 to 300.
        var angle = forcedMode is null ? Number(SteeringAngleBox, -limit, Math.Min(limit, 64511)) : 0;
        return SteeringProtocol.Command(forcedMode ?? modes[SteeringModeBox.SelectedIndex], angle,
            Number(SteeringSpeedBox, 20, 250), center);
    }

    private void SteeringOnce_Click(object sender, RoutedEventArgs e) => SendSteeringOnce(null, false);

    private void SteeringMechanical_Click(object sender, RoutedEventArgs e) => SendSteeringOnce(0x00, false);

    private void SteeringAssist_Click(object sender, RoutedEventArgs e) => SendSteeringOnce(0x10, false);

    private void SteeringCenter_Click(object sender, RoutedEventArgs e) => SendSteeringOnce(0x10, true);

    /// <summary>
    /// Validates and builds the frame before asking for confirmation, then stops any periodic cycle
    /// so it does not override the single command.
    /// </summary>
    private void SendSteeringOnce(byte? mode, bool center)
    {
        try
        {
            RequireConnected();
            var id = Hex(SteeringTxBox, 0x7FF);
            var data = ReadSteeringCommand(mode, center);
            if (center && !Confirm("确认车辆转向机构已处于直行位置，发送角度对中指令？")) return;
            StopSteering();
            if (Send(id, data, center ? "转向对中" : "转向 " + SteeringProtocol.Mode(data[0])))
                SteeringCommandText.Text = "已提交单次指令 " + NumericDisplay.Bytes(data) + "，等待反馈确认";
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Toggles the periodic cycle; starting sends one frame immediately and repeats the snapshot on
    /// the steering timer.
    /// </summary>
    private void SteeringCycle_Click(object sender, RoutedEventArgs e)
    {
        if (_steeringTimer.IsEnabled) { StopSteering(); return; }
        try
        {
            RequireConnected();
            var id = Hex(SteeringTxBox, 0x7FF);
            var data = ReadSteeringCommand();
            StartSteering(id, data, false, -1);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// The first frame is sent before the timer starts; if it fails, no cycle state is stored.
    /// </summary>
    private void StartSteering(uint id, byte[] data, bool extended, int count)
    {
        StopSteering();
        if (!Send(id, data, extended ? "转向波特率设置" : "转向周期指令", extended)) return;
        _cycleId = id; _cycleData = data; _cycleExtended = extended;
        // Count 101 stores 100 because one frame has just been sent; count 0 or below means
        // unlimited (-1).
        _cycleRemaining = count > 0 ? count - 1 : -1;
        // Period index 0 gives 50 ms, anything else 20 ms.
        _steeringTimer.Interval = TimeSpan.FromMilliseconds(SteeringPeriodBox.SelectedIndex == 0 ? 50 : 20);
        _steeringTimer.Start(); SteeringCycleButton.Content = "停止周期发送";
        SteeringCommandText.Text = $"周期 {_steeringTimer.Interval.TotalMilliseconds} ms · ID {NumericDisplay.Raw(id, 8)} · 快照 {NumericDisplay.Bytes(data)} · 等待反馈";
    }

    private void SteeringStop_Click(object sender, RoutedEventArgs e) => StopSteering();

    /// <summary>
    /// Only replaces the command text when a cycle was actually running, so a stop after a single
    /// send keeps its status.
    /// </summary>
    private void StopSteering()
    {
        var wasActive = _steeringTimer?.IsEnabled == true;
        _steeringTimer?.Stop();
        _cycleData = null; SteeringCycleButton.Content = "开始周期发送";
        if (wasActive) SteeringCommandText.Text = "周期发送已停止";
    }

    /// <summary>
    /// Sends the baud-rate request 101 times on the steering timer's period after confirmation.
    /// </summary>
    private void SteeringBaud_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            RequireConnected();
            // Index 0 to 2 give rate codes 1 to 3; with index 2 the frame is 90 03 00 00 00 00 00
            // 93, the last byte being the XOR of the first two.
            var rate = (byte)(SteeringBaudBox.SelectedIndex + 1);
            var data = new byte[] { 0x90, rate, 0, 0, 0, 0, 0, (byte)(0x90 ^ rate) };
            if (!Confirm("发送 101 次转向波特率设置？完成后需重新上电并调整适配器速率。")) return;
            StartSteering(0x101A123C, data, true, 101);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Handles configured steering and brake feedback and returns null when the frame is not
    /// actuator feedback, so Decode continues with other rules.
    /// </summary>
    private string? DecodeActuator(CanFrame frame)
    {
        var data = frame.Data;
        if (!frame.IsExtended && frame.Id == _steeringRxId)
        {
            // A frame that fails validation still returns its text for the log, but panels and
            // timestamps are not updated.
            if (!SteeringProtocol.TryFeedback(data, out var steering)) return steering;
            _lastSteeringUtc = DateTime.UtcNow;
            SteeringFeedbackText.Text = steering;
            ObserveValue("steering", steering, 1);
            SteeringStatusText.Text = $"转向反馈已更新 {frame.Timestamp:HH:mm:ss.fff}（XOR 通过）";
            return steering;
        }
        // 配置了反馈 ID 时必须精确匹配；未填写时按节点号识别任意扩展帧，并将识别方式显式标出。
        if (frame.IsExtended && (_brakeRxId is null || frame.Id == _brakeRxId)
            && data.Length >= 2 && (data[0] == _brakeNode || (data[1] is 0xFD or 0xFE
                && _brakeExpectedNode is byte expectedNode && data[0] == expectedNode)))
        {
            // A brake frame that fails parsing returns null, so it is described by the remaining
            // rules in Decode.
            if (!BrakeProtocol.TryFeedback(data, _brakeLittleEndian, out var brake)) return null;
            _lastBrakeUtc = DateTime.UtcNow; _brakeFeedbackKind = _brakeRxId is null ? "候选识别（未确认反馈 ID）" : "已匹配配置 ID";
            BrakeStatusText.Text = $"{_brakeFeedbackKind} / {NumericDisplay.Raw(frame.Id, 8)} / {frame.Timestamp:HH:mm:ss.fff}";
            BrakeFeedbackText.Text = brake;
            var display = $"{brake} · {frame.Timestamp:HH:mm:ss.fff}";
            // Function 0x07 replies update both position and current, 0x02 only position, 0x03
            // only current, 0x06 only PID.
            if (data[1] is 0x02 or 0x07) { BrakePositionText.Text = display; ObserveValue("position", brake, 2); }
            if (data[1] is 0x03 or 0x07) { BrakeCurrentText.Text = display; ObserveValue("current", brake, 2); }
            if (data[1] == 0x06) { BrakePidText.Text = display; ObserveValue("pid", brake, 2); }
            return _brakeFeedbackKind + " / " + brake;
        }
        return null;
    }

    /// <summary>
    /// Clears brake timestamps, overview tiles and labels; it does not touch the node, IDs or byte
    /// order.
    /// </summary>
    private void ResetBrakeTelemetry()
    {
        _lastBrakeUtc = null;
        _overviewValues.Remove("position"); _overviewValues.Remove("current"); _overviewValues.Remove("pid");
        _brakeExpectedNode = null;
        BrakeFeedbackText.Text = "--"; BrakeStatusText.Text = "等待制动反馈";
        BrakePositionText.Text = "位置：--"; BrakeCurrentText.Text = "电流 / 扭矩：--"; BrakePidText.Text = "PID：--";
    }

    /// <summary>只重置已知反馈/定时状态，不经总线发送任何命令。</summary>
    private void ResetActuators()
    {
        StopSteering(); StopBrakePoll(); ResetBrakeTelemetry();
        // Clearing the protocol version makes the next session relearn the GPIO bit layout from
        // its first heartbeat.
        _lastLowSideUtc = _lastSteeringUtc = null; _daltedorVersion = null;
        SteeringFeedbackText.Text = "--"; SteeringStatusText.Text = "等待转向反馈";
        BrakeCommandText.Text = SteeringCommandText.Text = "尚未发送；等待新操作";
        LowSideFeedbackText.Text = "GPIO 反馈：等待 0x6A8";
        while (_pendingFrames.TryDequeue(out _)) Interlocked.Decrement(ref _pendingCount);
    }

    /// <summary>
    /// Timeouts are 1 s for steering, 2 s for brake and 3 s for low-side feedback; only status text
    /// changes, the last values stay on screen.
    /// </summary>
    private void RefreshActuatorFreshness()
    {
        var now = DateTime.UtcNow;
        if (_lastSteeringUtc is DateTime steeringUtc && (now - steeringUtc).TotalSeconds > 1)
            SteeringStatusText.Text = $"转向反馈超时 · {(now - steeringUtc).TotalSeconds:F1} 秒前，所示为历史值";
        if (_lastBrakeUtc is DateTime brakeUtc && (now - brakeUtc).TotalSeconds > 2)
            BrakeStatusText.Text = $"制动反馈超时 / {_brakeFeedbackKind} · {(now - brakeUtc).TotalSeconds:F1} 秒前，所示为历史值";
        if (_lastLowSideUtc is DateTime lowSideUtc && (now - lowSideUtc).TotalSeconds > 3)
            LowSideFeedbackText.Text = "GPIO 反馈超时 · 当前 GPIO 及负载状态未知";
    }

    /// <summary>
    /// One timer serves both channels and runs while either hold is on.
    /// </summary>
    private void UpdateHoldTimer()
    {
        if (_holdDac1 || _holdDac2) _holdTimer.Start();
        else _holdTimer.Stop();
    }

    /// <summary>
    /// Tears down the current transport, keeping its last health snapshot for display, and returns
    /// all UI to the disconnected state.
    /// </summary>
    private void Disconnect()
    {
        StopHold();
        var transport = _can;
        // Captured before disposal so the diagnostics tab can still show the final adapter state
        // marked as historical.
        CaptureDiagnostics(transport);
        _can = null;
        // _can is cleared first, so queued frames and error callbacks from this transport are
        // ignored once they reach the UI thread.
        transport?.Dispose();
        ResetTelemetry();
        foreach (var box in LowSideBoxes) box.IsChecked = false;
        LowSideCommandText.Text = "未连接";
        ConnectionText.Text = "未连接";
        ConnectionText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
        ConnectButton.IsEnabled = true;
        DisconnectButton.IsEnabled = false;
        AdapterBox.IsEnabled = ChannelBox.IsEnabled = BitrateBox.IsEnabled = DeviceIndexBox.IsEnabled = true;
        RefreshMonitor();
    }

    private void StopHold()
    {
        _holdDac1 = _holdDac2 = false;
        _holdTimer.Stop();
        HoldDac1Button.Content = HoldDac2Button.Content = "开始保持";
    }

    /// <summary>
    /// Clears all board, DALTEDOR, actuator and overview state without sending anything on the bus.
    /// </summary>
    private void ResetTelemetry()
    {
        ResetActuators();
        _lastGpioUtc = _lastHeartbeatUtc = null;
        _daltedorState = null; _daltedorChanged = 0; _daltedorStale = false;
        DaltedorItems.ItemsSource = DaltedorProtocol.CreateCards(null, 0, false);
        DaltedorSummaryText.Text = "等待 DALTEDOR 状态上报";
        DaltedorFreshnessText.Text = "等待输入状态";
        BoardStatusText.Text = "板卡：等待心跳";
        HeartbeatValue.Text = AdcValue.Text = WheelSpeedValue.Text = DacAckValue.Text = "--";
        GpioValue.Text = "GPIO 原始值：--";
        ResetOverview();
    }

    /// <summary>
    /// Called by the 250 ms status timer and after each GPIO frame; it also drives the monitor,
    /// actuator and overview refresh.
    /// </summary>
    private void RefreshFreshness()
    {
        RefreshMonitor();
        RefreshActuatorFreshness();
        RefreshOverview();
        var now = DateTime.UtcNow;
        // The heartbeat counts as lost after 1 s; the last values stay visible.
        if (_lastHeartbeatUtc is DateTime heartbeatUtc && now - heartbeatUtc > TimeSpan.FromSeconds(1))
            BoardStatusText.Text = "板卡：心跳超时";
        if (_lastGpioUtc is not DateTime gpioUtc) return;

        var age = now - gpioUtc;
        DaltedorFreshnessText.Text = $"最近更新 {gpioUtc.ToLocalTime():HH:mm:ss} · {age.TotalSeconds:F1} 秒前 · 3 秒超时";
        // On timeout the cards are rebuilt from the last state with no change bits and the stale
        // flag set; _daltedorStale keeps this to once per timeout.
        if (age > DaltedorProtocol.InputTimeout && !_daltedorStale)
        {
            _daltedorStale = true;
            DaltedorItems.ItemsSource = DaltedorProtocol.CreateCards(_daltedorState, 0, true);
            DaltedorSummaryText.Text = "DALTEDOR 上报超时 · 15 路当前状态未知";
        }
    }

    /// <summary>
    /// Logs the message as an ERR row before showing the modal dialog.
    /// </summary>
    private void ShowError(string message)
    {
        // 失败原因同时写入日志。
        AddLog("ERR", "-", [], message);
        MessageBox.Show(message, "CAN 调试工具", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// The flag is set first so a DBC import still running drops its result instead of touching the
    /// closing window.
    /// </summary>
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _monitorClosing = true;
        _receiveTimer.Stop(); _statusTimer.Stop();
        Disconnect();
    }

    private void InitializeMonitor()
    {
        DbcSignalGrid.ItemsSource = _dbcRows;
        // Changing between RX only and RX+TX discards stored DBC values, which were collected
        // under the old rule.
        DbcDirectionBox.SelectionChanged += (_, _) =>
        {
            _dbcLatest.Clear(); ShowDbcMessage();
        };
        RefreshMonitor();
    }

    /// <summary>
    /// Only transports implementing ICanDiagnostics provide health; otherwise the previous snapshot
    /// is kept.
    /// </summary>
    private void CaptureDiagnostics(ICanTransport? transport)
    {
        if (transport is ICanDiagnostics diagnostics) _lastHealth = diagnostics.Health;
    }

    /// <summary>
    /// Reads adapter health on every call and samples traffic at most once per second, stops
    /// periodic senders when the bus is in an error state, and writes the diagnostics tab.
    /// </summary>
    private void RefreshMonitor()
    {
        var connected = _can is { IsOpen: true };
        // A new open transport restarts health, traffic, peak load and DBC values, and the first
        // traffic sample is taken a second later.
        if (connected && !ReferenceEquals(_can, _monitorTransport))
        {
            _monitorTransport = _can; _lastHealth = null; _lastTraffic = null;
            _peakRxLoad = 0; _nextTrafficSample = Environment.TickCount64 + 1000;
            _dbcLatest.Clear(); ShowDbcMessage();
        }

        if (connected && _can is ICanDiagnostics diagnostics)
        {
            _lastHealth = diagnostics.Health;
            // Each sample covers the time since the previous one; the peak keeps the highest
            // receive upper bound for this transport.
            if (Environment.TickCount64 >= _nextTrafficSample)
            {
                _lastTraffic = diagnostics.SampleTraffic();
                _nextTrafficSample = Environment.TickCount64 + 1000;
                _peakRxLoad = Math.Max(_peakRxLoad, _lastTraffic.RxLoadMax);
            }
        }

        // 总线进入错误状态时停止所有周期发送。
        if (connected && _lastHealth?.State is "Bus-Off" or "Error Passive" or "Error Warning")
        {
            StopHold(); StopSteering(); StopBrakePoll();
        }

        // After disconnect the last snapshot stays visible with a prefix; with no snapshot the
        // state simply reads as not connected.
        var prefix = connected ? "" : _lastHealth is null ? "" : "已断开 · 最后记录：";
        AdapterStateText.Text = prefix + (_lastHealth?.State ?? (connected ? "此适配器未提供诊断接口" : "未连接"));
        TecText.Text = _lastHealth?.Tec is { } tec ? NumericDisplay.Raw((ulong)tec, 2) : "--";
        RecText.Text = _lastHealth?.Rec is { } rec ? NumericDisplay.Raw((ulong)rec, 2) : "--";
        AdapterStatusCodeText.Text = _lastHealth?.StatusCode is { } code ? NumericDisplay.Raw(code, 8) : "--";
        CounterSourceText.Text = _lastHealth?.CounterSource ?? "等待适配器数据";
        DiagnosticsFreshnessText.Text = _lastHealth?.CounterTime is { } counterTime
            ? $"TEC/REC 样本 {counterTime.ToLocalTime():HH:mm:ss.fff} · {(DateTime.UtcNow - counterTime).TotalSeconds:F1} 秒前{(connected ? "" : "（历史值）")}"
            : "TEC/REC 尚无有效样本";
        ErrorReportsText.Text = _lastHealth is null ? "--" : NumericDisplay.Raw((ulong)_lastHealth.ErrorReports, 2);
        LastAdapterErrorText.Text = _lastHealth?.LastError ?? "--";
        BufferHealthText.Text = "界面队列丢弃 " + NumericDisplay.Raw((ulong)Interlocked.Read(ref _droppedFrames), 2) + " · 当前排队 " + NumericDisplay.Raw((ulong)Math.Max(0, Volatile.Read(ref _pendingCount)), 2);

        var qualifier = connected ? "" : "历史窗口 · ";
        if (_lastTraffic is { } traffic)
        {
            // Bus load is shown as the range from the sum of RX and TX minimums to the sum of
            // their maximums; the bar uses the upper bound, capped at 100.
            BusLoadText.Text = qualifier + $"{traffic.RxLoadMin + traffic.TxLoadMin:F1}% — {traffic.RxLoadMax + traffic.TxLoadMax:F1}%";
            RxLoadText.Text = $"接收观测 {traffic.RxLoadMin:F1}% — {traffic.RxLoadMax:F1}%";
            TxLoadText.Text = $"TX 提交估算 {traffic.TxLoadMin:F1}% — {traffic.TxLoadMax:F1}%";
            RatesText.Text = $"RX {traffic.RxFps:F1} 帧/s · TX 提交 {traffic.TxFps:F1} 帧/s · 实际统计窗 {traffic.Seconds:F2} s";
            TrafficTotalsText.Text = $"接收总帧 {NumericDisplay.Raw((ulong)traffic.RxFrames, 2)}\nTX 提交总帧 {NumericDisplay.Raw((ulong)traffic.TxSubmitted, 2)}\n接收上界峰值 {_peakRxLoad:F1}%";
            BusLoadBar.Value = Math.Min(100, traffic.RxLoadMax + traffic.TxLoadMax);
        }
        else { BusLoadText.Text = RxLoadText.Text = TxLoadText.Text = RatesText.Text = TrafficTotalsText.Text = "--"; BusLoadBar.Value = 0; }
        RefreshDbcAge();
    }

    private void OpenHelp_Click(object sender, RoutedEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "使用说明.md")) { UseShellExecute = true }); }
        catch (Exception ex) { ShowError("无法打开说明：" + ex.Message); }
    }

    /// <summary>
    /// async void because it is an event handler; ImportDbcFile catches its own errors.
    /// </summary>
    private async void ImportDbc_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "CAN 数据库|*.dbc", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) await ImportDbcFile(dialog.FileName);
    }

    private async void BuiltinDbc_Click(object sender, RoutedEventArgs e)
    {
        await ImportDbcFile(Path.Combine(AppContext.BaseDirectory, "DALTEDOR_ACQ_DAC.dbc"));
    }

    // DBC 文件可能较大，读取与解析在后台进行；界面只接收解析完成的结果。
    private async Task ImportDbcFile(string path)
    {
        // Import buttons stay disabled until the import ends, so a second import cannot overlap
        // the first.
        ImportDbcButton.IsEnabled = BuiltinDbcButton.IsEnabled = UnloadDbcButton.IsEnabled = false;
        DbcFileText.Text = "正在读取 DBC…";
        try
        {
            // Files over 8 MiB are rejected before reading; the current DBC stays loaded.
            if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new FormatException("DBC 文件不能超过8 MiB。");
            // Standard code page numbers matching the XAML choices: index 1 GB18030, index 2
            // Windows-1252, otherwise UTF-8.
            var encoding = DbcEncodingBox.SelectedIndex switch { 1 => 54936, 2 => 1252, _ => 65001 };
            // .NET only includes code pages such as GB18030 and Windows-1252 after this provider
            // is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // Exception fallbacks make bytes that are invalid in the chosen encoding fail the
            // import instead of decoding to replacement characters.
            var strictEncoding = Encoding.GetEncoding(encoding, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            var bytes = await File.ReadAllBytesAsync(path);
            var content = strictEncoding.GetString(bytes);
            // Parsing runs on the thread pool; the continuation returns to the UI thread before
            // ApplyDbc.
            var database = await Task.Run(() => DbcDatabase.Parse(content));
            if (_monitorClosing) return; // 窗口正在关闭；丢弃迟到的导入结果。
            ApplyDbc(database, Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            // A failed import keeps the previous database and records the reason in the log.
            if (!_monitorClosing) { DbcFileText.Text = "导入失败，保留原DBC：" + ex.Message; AddLog("ERR", "-", [], DbcFileText.Text); }
        }
        finally
        {
            if (!_monitorClosing) ImportDbcButton.IsEnabled = BuiltinDbcButton.IsEnabled = UnloadDbcButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Swaps in the new database and clears match counters and stored values, so nothing decoded
    /// with the old file is shown.
    /// </summary>
    private void ApplyDbc(DbcDatabase database, string name)
    {
        _dbc = database; _dbcLatest.Clear(); _dbcMatched = 0; _dbcLastMatch = "等待新帧";
        DbcMessageGrid.ItemsSource = database.Messages;
        DbcFileText.Text = $"{name} · {database.Messages.Count} 个报文 / {database.Messages.Sum(static m => m.Signals.Count)} 个信号";
        DbcMessageGrid.SelectedIndex = 0; DbcMatchText.Text = "等待新帧"; ShowDbcMessage();
    }

    /// <summary>
    /// Clears the database and all DBC state; later log rows get no DBC suffix.
    /// </summary>
    private void UnloadDbc_Click(object sender, RoutedEventArgs e)
    {
        _dbc = null; _dbcLatest.Clear(); _dbcRows.Clear(); _dbcMatched = 0;
        DbcMessageGrid.ItemsSource = null; DbcFileText.Text = "未加载 DBC"; DbcMatchText.Text = "等待导入";
    }

    private void DbcMessage_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowDbcMessage();

    private void ShowDbcMessage()
    {
        // SelectionChanged can fire during InitializeComponent before both grids exist.
        if (DbcMessageGrid is null || DbcSignalGrid is null) return;
        _dbcRows.Clear();
        _dbcDirty = false;
        if (DbcMessageGrid.SelectedItem is not DbcMessage message) return;
        // Shows stored values for the selected message, or one placeholder row per signal until a
        // matching frame arrives.
        if (_dbcLatest.TryGetValue((message.Id, message.Extended), out var latest)) RenderDbc(message, latest.Values, latest.Time);
        else foreach (var signal in message.Signals) _dbcRows.Add(new(signal.Name, "--", "--", "--", signal.Unit, "", "等待新帧", "--", signal));
    }

    /// <summary>
    /// Decodes a frame with the loaded DBC and returns the log suffix; values are stored for the
    /// grid only for RX, or for TX too when RX+TX is selected.
    /// </summary>
    private string DecodeDbc(uint id, bool extended, byte[] data, string direction, DateTime time)
    {
        var message = _dbc?.Find(id, extended);
        if (message is null) return "";
        var values = message.Decode(data);
        // TX frames are still decoded for the log text even when they are not stored.
        if (DbcDirectionBox.SelectedIndex == 1 || direction == "RX")
        {
            _dbcLatest[(id, extended)] = (values, time.ToUniversalTime());
            _dbcMatched++;
            _dbcLastMatch = $"匹配 {NumericDisplay.Raw((ulong)_dbcMatched, 2)} · 最近 {message.Name} / {direction}{(direction == "TX" ? "提交（未确认）" : "")}";
            // 只写标记，真正刷新在状态定时器中完成，避免高频帧压垮主界面。
            if (DbcMessageGrid.SelectedItem == message) _dbcDirty = true;
        }
        // The log suffix lists at most eight signals and points to the DBC tab for the rest;
        // inactive multiplex branches are shortened.
        return "DBC " + message.Name + ": " + string.Join("; ", values.Take(8)
            .Select(v => v.State == "复用分支未激活" ? $"{v.Name}=分支未激活"
                : $"{v.Name}=[HEX {v.Hex} / DEC {v.Decimal}] {v.Physical} {v.Unit} {v.Choice} {v.State}"))
                + (values.Count > 8 ? "; …见DBC页" : "");
    }

    /// <summary>
    /// Rebuilds the grid rows, pairing each value with the signal definition of the same name.
    /// </summary>
    private void RenderDbc(DbcMessage message, IReadOnlyList<DbcValue> values, DateTime time)
    {
        _dbcDirty = false;
        _dbcRows.Clear();
        foreach (var value in values)
            _dbcRows.Add(new(value.Name, value.Hex, value.Decimal, value.Physical, value.Unit, value.Choice,
                value.State, time.ToLocalTime().ToString("HH:mm:ss.fff"),
                message.Signals.First(s => s.Name == value.Name)));
    }

    // 即使没有新帧，也要按时把断开后或超过 3 秒的值标记为历史值。
    private void RefreshDbcAge()
    {
        // 即便当前 ID/方向没有匹配到消息，也必须刷新“最近匹配”；否则日志里的DBC后缀
        // 与网格会在收到各自ID时自发更新，形成两套看似互相矛盾的解析结果。
        if (_dbc is not null) DbcMatchText.Text = _dbcLastMatch;
        // The match text refreshes even when nothing is selected; grid work needs a selected
        // message with stored values.
        if (DbcMessageGrid.SelectedItem is not DbcMessage message || !_dbcLatest.TryGetValue((message.Id, message.Extended), out var latest)) return;
        if (_dbcDirty) RenderDbc(message, latest.Values, latest.Time);
        // Values turn historical when the transport is closed or the data is over 3 s old; the
        // "历史值" prefix is added at most once per row.
        var stale = _can is not { IsOpen: true } || (DateTime.UtcNow - latest.Time).TotalSeconds > 3;
        for (var index = 0; index < _dbcRows.Count; index++)
            if (_dbcRows[index].Hex != "--" && !_dbcRows[index].State.StartsWith("历史值", StringComparison.Ordinal) && stale)
                _dbcRows[index] = _dbcRows[index] with { State = "历史值 / " + _dbcRows[index].State };
    }

    private void InitializeOverview()
    {
        RefreshOverview();
    }

    /// <summary>
    /// Overwrites the tile's text and restarts its age; timeout is in seconds.
    /// </summary>
    private void ObserveValue(string key, string text, double timeout)
    {
        _overviewValues[key] = (text, DateTime.UtcNow, timeout);
    }

    private string OverviewValue(string key)
    {
        if (!_overviewValues.TryGetValue(key, out var value)) return "-- · 等待报文";
        // Age is clamped at 0 so a backward clock step does not show a negative age.
        var age = Math.Max(0, (DateTime.UtcNow - value.Time).TotalSeconds);
        return value.Value + $"\n{value.Time.ToLocalTime():HH:mm:ss.fff} · {age:F1} 秒前" +
            (age > value.TimeoutSeconds ? " · 已超时，历史值" : "");
    }

    /// <summary>
    /// True for frames on IDs the tool itself sends commands on, so received copies are described
    /// as commands rather than feedback.
    /// </summary>
    private bool IsObservedCommand(CanFrame frame)
    {
        if (!frame.IsExtended)
            return frame.Id is 0x101 or 0x469 or DacCommandId or AssiCommandId or DaltedorProtocol.LowSideId
                || (uint.TryParse(SteeringTxBox.Text.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var steeringId)
                    && frame.Id == steeringId);
        // The brake TX ID counts as a command only when it differs from the configured feedback
        // ID; otherwise brake feedback sharing that ID goes to DecodeActuator.
        return frame.Id == 0x101A123C || (uint.TryParse(BrakeTxIdBox.Text.Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var brakeId)
            && frame.Id == brakeId && _brakeRxId != brakeId);
    }

    /// <summary>
    /// Keeps the latest DAC request per channel from either direction, and the latest reply per
    /// channel from received frames only.
    /// </summary>
    private void ObserveDac(uint id, byte[] data, bool extended, string direction)
    {
        if (extended) return;
        var stamp = $"{direction} · {DateTime.Now:HH:mm:ss.fff}";
        if (id == DacCommandId && DacProtocol.TryRequest(data, out var request, out _) && request is not null)
            _dacRequests[request.Channel] = $"{DacProtocol.Voltage(request.Millivolts)} · {NumericDisplay.Raw(request.Millivolts, 4)} mV\n{stamp} · {(request.InRange ? (request.Binary ? "二进制请求" : "文本请求") : "超出范围，拒绝")}";
        if (id == DacAckId && direction == "RX" && DacProtocol.TryReply(data, out var reply, out _) && reply is not null)
            _dacReplies[reply.Channel] = $"{(reply.Success ? "设置成功" : "设置失败")} · {DacProtocol.Voltage(reply.Millivolts)} · {NumericDisplay.Raw(reply.Millivolts, 4)} mV\n{stamp} · 结果 {NumericDisplay.Raw(reply.Success ? 1ul : 0ul, 2)}";
    }

    /// <summary>
    /// Clears every overview source and redraws the tiles at once.
    /// </summary>
    private void ResetOverview()
    {
        _overviewValues.Clear(); _dacRequests.Clear(); _dacReplies.Clear(); RefreshOverview();
    }

    private void RefreshOverview()
    {
        // Guards against calls before the overview controls are built.
        if (OverviewAdc is null) return;
        OverviewAdc.Text = OverviewValue("adc");
        OverviewWheels.Text = OverviewValue("wheels");
        OverviewSteering.Text = OverviewValue("steering");
        OverviewBrakePosition.Text = OverviewValue("position");
        OverviewBrakeCurrent.Text = OverviewValue("current");
        OverviewBrakePid.Text = OverviewValue("pid");
        OverviewHeartbeat.Text = OverviewValue("heartbeat");
        OverviewLowSide.Text = OverviewValue("low");
        OverviewDac1Request.Text = _dacRequests.GetValueOrDefault((byte)1, "-- · 尚无请求");
        OverviewDac2Request.Text = _dacRequests.GetValueOrDefault((byte)2, "-- · 尚无请求");
        OverviewDac1Reply.Text = _dacReplies.GetValueOrDefault((byte)1, "-- · 尚无应答");
        OverviewDac2Reply.Text = _dacReplies.GetValueOrDefault((byte)2, "-- · 尚无应答");
    }
    /// <summary>
    /// BitrateBox index 0 to 3 give 125, 250, 500 and 1000 kbit/s.
    /// </summary>
    private int SelectedBitrate => new[] { 125, 250, 500, 1000 }[BitrateBox.SelectedIndex];

    /// <summary>
    /// Always quotes and doubles inner quotes: a"b becomes "a""b", so commas and line breaks inside
    /// a field stay in one CSV cell.
    /// </summary>
    internal static string CsvQuote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Strips "0x" and parses hex: with maximum 0x7FF, "469" gives 0x469 and "800" throws with the
    /// box name and the allowed range.
    /// </summary>
    private static uint Hex(TextBox box, uint maximum)
    {
        if (!uint.TryParse(box.Text.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) || value > maximum)
            throw new InvalidOperationException($"{box.Name}：请输入 0—{maximum:X} 的十六进制数。");
        return value;
    }

    /// <summary>
    /// Parses a decimal integer in the given inclusive range, throwing with the box name and the
    /// range otherwise.
    /// </summary>
    private static int Number(TextBox box, int minimum, int maximum)
    {
        if (!int.TryParse(box.Text.Trim(), out var value) || value < minimum || value > maximum)
            throw new InvalidOperationException($"{box.Name}：请输入 {minimum}—{maximum} 的十进制整数。");
        return value;
    }

}
