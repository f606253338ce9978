/*
 * Parses DBC text line by line into messages and their signals, checking each BO_ and SG_ line as
 * it is read and attaching every SG_ to the latest BO_. VAL_ and SIG_VALTYPE_ lines are stored
 * with their line numbers and applied only after the whole input has been read, so they may refer
 * to messages defined further down. After reading, the multiplexer rules are checked for each
 * message, then the float types are applied, then the value tables. Any problem throws
 * FormatException.
 */
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text.RegularExpressions;

namespace ZalroDor.Diagnostics;
public sealed class DbcDatabase
{
    /// <summary>
    /// Accepts an optional sign, forms such as "1.", ".5" or "3", and an exponent, e.g. "-1.5e-3".
    /// </summary>
    const string Number = @"[-+]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][-+]?\d+)?";
    public List<DbcMessage> Messages { get; } = [];
    /// <summary>
    /// The key holds the bare ID and the extended flag, so one numeric ID can exist once as a
    /// standard frame and once as an extended frame.
    /// </summary>
    readonly Dictionary<(uint, bool), DbcMessage> _lookup = [];
    public DbcMessage? Find(uint id, bool extended) => _lookup.GetValueOrDefault((id, extended));
    static readonly Regex MessagePattern = Pattern("^BO_\\s+(\\d+)\\s+(\\S+)\\s*:\\s*(\\d+)\\s+\\S+\\s*$");
    /// <summary>
    /// Groups are: 1 name (lazy, so it stops before the multiplexer mark), 2 "M" or "m&lt;n&gt;", 3
    /// start bit, 4 length, 5 byte order, 6 sign, 7–8 factor and offset, 9–10 minimum and maximum,
    /// 11 unit with backslash escapes. Receivers after the unit are ignored.
    /// </summary>
    static readonly Regex SignalPattern = Pattern("^SG_\\s+(\\S+?)(?:\\s+(M|m\\d+))?\\s*:\\s*(\\d+)\\|(\\d+)@([01])([+-])\\s*\\(\\s*(" + Number + ")\\s*,\\s*(" + Number + ")\\s*\\)\\s*\\[\\s*(" + Number + ")\\s*\\|\\s*(" + Number + ")\\s*\\]\\s*\"((?:\\\\.|[^\"])*)\"(?:\\s+.*)?$");
    static readonly Regex ValuePattern = Pattern("^VAL_\\s+(\\d+)\\s+(\\S+)\\s+(.+);\\s*$");
    /// <summary>
    /// Matches one integer and quoted-text pair and is applied repeatedly to a VAL_ body.
    /// </summary>
    static readonly Regex ChoicePattern = Pattern("([-+]?\\d+)\\s+\"((?:\\\\.|[^\"])*)\"");
    static readonly Regex FloatPattern = Pattern("^SIG_VALTYPE_\\s+(\\d+)\\s+(\\S+)\\s*:\\s*([012])\\s*;\\s*$");
    /// <summary>
    /// A one-second match timeout limits the time spent on any single line.
    /// </summary>
    static Regex Pattern(string pattern) => new(pattern, RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
    public static DbcDatabase Parse(string input)
    {
        if (input.Length > 8 * 1024 * 1024) throw new FormatException("DBC 文件超过8 MiB限制。");
        var db = new DbcDatabase();
        DbcMessage? current = null;
        var choices = new List<(uint Id, string Signal, string Body, int Line)>();
        var floats = new List<(uint Id, string Signal, int Type, int Line)>();
        // A leading BOM is stripped so that a keyword on the first line is still recognised.
        using var reader = new StringReader(input.TrimStart('\uFEFF'));
        string? text;
        int line = 0, signalCount = 0;
        while ((text = reader.ReadLine()) != null)
        {
            line++;
            // The counter is increased before this check, so the error reports the line that broke
            // the limit.
            if (line > 200000 || text.Length > 32768) throw Err("文件行数或行长度超过限制。");
            string t = text.Trim();
            if (Keyword("BO_", t))
            {
                var c = MessagePattern.Match(t);
                if (!c.Success || !uint.TryParse(c.Groups[1].Value, out uint encoded)) throw Err("报文 BO_ 格式或ID无效。");
                // DBC marks extended IDs with bit 31; e.g. 0x80000123 gives an extended frame with
                // ID 0x123.
                bool ext = (encoded & 0x80000000u) != 0;
                uint id = ext ? encoded & 0x1FFFFFFFu : encoded;
                // For extended frames bits 29–30 must be clear; for standard frames the ID must
                // fit in 11 bits, so 0x800 is rejected.
                if (ext && (encoded & 0x60000000u) != 0 || id > (ext ? 0x1FFFFFFFul : 0x7FFul)) throw Err("CAN ID越界；扩展ID需要DBC最高位标识。");
                if (!int.TryParse(c.Groups[3].Value, out int dlc) || dlc is < 0 or > 8) throw Err("仅支持经典CAN，DLC必须为0—8。");
                current = new() { EncodedId = encoded, Id = id, Extended = ext, Name = c.Groups[2].Value, Dlc = dlc };
                // A second BO_ with the same ID and frame type is an error.
                if (!db._lookup.TryAdd((id, ext), current)) throw Err("重复的ID和帧型。");
                db.Messages.Add(current);
                if (db.Messages.Count > 8192) throw Err("报文数量超过8192。");
            }
            else if (Keyword("SG_", t))
            {
                if (current == null) throw Err("信号不属于任何报文。");
                var m = SignalPattern.Match(t);
                if (!m.Success) throw Err("信号 SG_ 格式无效或复用格式不支持。");
                string selector = m.Groups[2].Value;
                if (!int.TryParse(m.Groups[3].Value, out int start) || !int.TryParse(m.Groups[4].Value, out int length) || length is < 1 or > 64 || start is < 0 or > 63) throw Err("起始位或位宽无效。");
                var signal = new DbcSignal { Name = m.Groups[1].Value, Start = start, Length = length, LittleEndian = m.Groups[5].Value == "1", Signed = m.Groups[6].Value == "-", Factor = ParseNumber(m.Groups[7].Value), Offset = ParseNumber(m.Groups[8].Value), Minimum = ParseNumber(m.Groups[9].Value), Maximum = ParseNumber(m.Groups[10].Value), Unit = Unescape(m.Groups[11].Value),
                  IsMultiplexer = selector == "M", MultiplexValue = selector.StartsWith('m') ? ulong.Parse(selector[1..], CultureInfo.InvariantCulture) : null };
                if (!double.IsFinite(signal.Factor) || !double.IsFinite(signal.Offset) || !double.IsFinite(signal.Minimum) || !double.IsFinite(signal.Maximum) || signal.Minimum > signal.Maximum) throw Err("比例、偏移或范围无效。");
                if (current.Signals.Any(x => x.Name == signal.Name)) throw Err("报文内信号重名。");
                // Extract runs on a zero-filled buffer of DLC bytes as a bounds check; any
                // ArgumentException it throws is reported as bits outside the DLC.
                try { signal.Extract(new byte[current.Dlc]); } catch (ArgumentException) { throw Err("信号位越过报文DLC。"); }
                current.Signals.Add(signal);
                if (current.Signals.Count > 1024) throw Err("单报文信号超过1024。");
                if (++signalCount > 100000) throw Err("信号数量超过100000。");
            }
            else if (Keyword("VAL_", t))
            {
                var c = ValuePattern.Match(t);
                if (!c.Success) throw Err("VAL_枚举格式无效（需单行）。");
                // Only the raw body is stored here; it is split into pairs after the referenced
                // signal is known to exist.
                choices.Add((uint.Parse(c.Groups[1].Value), c.Groups[2].Value, c.Groups[3].Value, line));
            }
            else if (Keyword("SIG_VALTYPE_", t))
            {
                var c = FloatPattern.Match(t);
                if (!c.Success) throw Err("浮点定义格式无效。");
                floats.Add((uint.Parse(c.Groups[1].Value), c.Groups[2].Value, int.Parse(c.Groups[3].Value), line));
            }
            else if (Keyword("SG_MUL_VAL_", t) || Keyword("SGTYPE_", t) || Keyword("SGTYPE_VAL_", t) || Keyword("SIG_TYPE_REF_", t))
                throw Err("暂不支持扩展/嵌套复用或信号类型引用；请导出普通SG_定义后导入。");
            else if (Regex.IsMatch(t, "^BA_\\s+\"VFrameFormat\"\\s+BO_\\s+\\d+\\s+(14|15)\\s*;", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)) || Regex.IsMatch(t, "^BA_\\s+\"BusType\"\\s+\"CAN[ _]?FD\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
                throw Err("CAN FD数据库不在当前经典CAN支持范围。");
        }
        if (db.Messages.Count == 0) throw new FormatException("DBC 中没有有效BO_报文。");
        foreach (var message in db.Messages)
        {
            var selectors = message.Signals.Where(s => s.IsMultiplexer).ToList();
            // A message may have at most one selector, and any "m" signal needs exactly one.
            if ((selectors.Count > 1 || (message.Signals.Any(s => s.MultiplexValue.HasValue) && selectors.Count != 1)))
                throw new FormatException($"报文 {message.Name} 的复用选择器无效。");
            // Branch numbers must fit the selector width; a 2-bit selector allows 0–3, so m4
            // fails. A 64-bit selector is skipped because a C# shift by 64 wraps to a shift by 0.
            if (selectors.Count == 1 && selectors[0].Length < 64 && message.Signals.Any(s => s.MultiplexValue.HasValue && s.MultiplexValue.Value >= (1UL << selectors[0].Length)))
                throw new FormatException($"报文 {message.Name} 的复用分支编号超过选择器位宽。");
        }
        foreach (var (id, name, type, number) in floats)
        {
            var signal = Resolve(id, name, number);
            // Type 1 needs 32 bits and type 2 needs 64; type 0 is integer, and a selector cannot
            // be a float.
            if ((type == 1 && signal.Length != 32) || (type == 2 && signal.Length != 64) || (type != 0 && signal.IsMultiplexer)) throw new FormatException($"DBC第{number}行：浮点位宽或复用选择器无效。");
            signal.FloatType = type;
        }
        foreach (var (id, name, body, number) in choices)
        {
            var signal = Resolve(id, name, number);
            var matches = ChoicePattern.Matches(body);
            // Removing every pair must leave nothing, so stray text in the body fails.
            if (matches.Count == 0 || ChoicePattern.Replace(body, "").Trim().Length != 0) throw new FormatException($"DBC第{number}行枚举格式无效。");
            foreach (Match choice in matches)
            {
                // Normalising through BigInteger makes "+01" and "1" the same key, so they count
                // as duplicates.
                var key = BigInteger.Parse(choice.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                if (!signal.Choices.TryAdd(key, Unescape(choice.Groups[2].Value))) throw new FormatException($"DBC第{number}行枚举值重复。");
            }
        }
        return db;

        // A local function that reads the current value of line, so it reports the line being
        // parsed when it is called.
        FormatException Err(string message) => new($"DBC 第{line}行：{message}");

        DbcSignal Resolve(uint id, string name, int number)
        {
            // Matches on EncodedId, so a reference to an extended frame must include bit 31.
            var message = db.Messages.FirstOrDefault(m => m.EncodedId == id);
            var signal = message?.Signals.FirstOrDefault(s => s.Name == name);
            return signal ?? throw new FormatException($"DBC第{number}行引用未知报文/信号。");
        }
    }
    /// <summary>
    /// Quotes are unescaped first, then backslashes.
    /// </summary>
    static string Unescape(string text) => text.Replace("\\\"", "\"").Replace("\\\\", "\\");
    internal static double ParseNumber(string value) => double.Parse(value, CultureInfo.InvariantCulture);
    /// <summary>
    /// Whitespace is required after the keyword, so "SG_MUL_VAL_" does not count as "SG_".
    /// </summary>
    static bool Keyword(string keyword, string text) => text.StartsWith(keyword, StringComparison.Ordinal) && text.Length > keyword.Length && char.IsWhiteSpace(text[keyword.Length]);
}
