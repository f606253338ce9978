/*
 * Holds messages and signals read from a DBC file and decodes payloads into display rows.
 * DbcMessage first checks the DLC and the multiplexer. It then has each DbcSignal extract its raw
 * bits, apply sign, float type, factor and offset, look up value names and compare the result
 * against the DBC range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace ZalroDor.Diagnostics;

public sealed class DbcSignal
{
    public required string Name { get; init; }
    public int Start { get; init; }
    public int Length { get; init; }
    public bool LittleEndian { get; init; }
    public bool Signed { get; init; }
    public double Factor { get; init; }
    public double Offset { get; init; }
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    public bool IsMultiplexer { get; init; }
    public ulong? MultiplexValue { get; init; }
    public string Unit { get; init; } = "";
    public int FloatType { get; set; } // 0整数，1 float，2 double
    public Dictionary<string, string> Choices { get; } = new();
    public ulong Extract(byte[] data)
    {
        ulong raw = 0;
        var n = Start;
        // Intel order walks bits upward from Start into raw bit i. Motorola order starts at the
        // most significant bit at Start and moves down within a byte; from bit 0 it jumps to bit 7
        // of the next byte (n + 15). For example, Start 7 with length 12 big-endian reads byte 0
        // bits 7–0, then byte 1 bits 7–4.
        for (var i = 0; i < Length; i++)
        {
            // Any bit past the payload throws rather than being read as zero.
            if (n < 0 || n >= data.Length * 8) throw new ArgumentException("信号超出帧长度");
            var bit = (ulong)((data[n / 8] >> (n % 8)) & 1);
            if (LittleEndian) { raw |= bit << i; n++; }
            else { raw = (raw << 1) | bit; n = (n % 8 == 0) ? n + 15 : n - 1; }
        }
        return raw;
    }
    /// <summary>
    /// Two's complement sign extension: an 8-bit signed raw value 0xFF gives 255 − 256 = −1.
    /// BigInteger keeps 64-bit values exact.
    /// </summary>
    public BigInteger Integer(ulong raw) => !Signed || (((long)raw & (1L << (Length - 1))) == 0) ? new BigInteger(raw) : new BigInteger(raw) - (BigInteger.One << Length);
    public DbcValue Decode(byte[] data)
    {
        var raw = Extract(data);
        var integer = Integer(raw);
        // Float types reinterpret the raw bits, using the low 32 bits for single precision,
        // instead of converting the integer.
        var physical = FloatType == 1 ? BitConverter.Int32BitsToSingle((int)raw) : FloatType == 2 ? BitConverter.Int64BitsToDouble(unchecked((long)raw)) : (double)integer;
        physical = physical * Factor + Offset;
        var phys = physical.ToString("G12", CultureInfo.InvariantCulture);
        // Value names are keyed by the signed integer in decimal and are looked up only for
        // integer signals.
        var choice = FloatType == 0 && Choices.TryGetValue(integer.ToString(CultureInfo.InvariantCulture), out var text) ? text : "";
        // Equal Minimum and Maximum, such as 0 and 0, turn the range check off.
        var state = !double.IsFinite(physical) ? "无效" : Minimum != Maximum && (physical < Minimum || physical > Maximum) ? "超出 DBC 范围" : "已更新";
        // Hex width is one digit per four bits, rounded up, so a 12-bit signal prints as three
        // digits.
        return new DbcValue(Name, "0x" + raw.ToString($"X{(Length + 3) / 4}"), FloatType == 0 ? integer.ToString(CultureInfo.InvariantCulture) : raw.ToString(CultureInfo.InvariantCulture), double.IsFinite(physical) ? phys : "无效浮点数", Unit, choice, state);
    }
}

public sealed record DbcValue(string Name, string Hex, string Decimal, string Physical, string Unit, string Choice, string State);

public sealed class DbcMessage
{
    public uint EncodedId { get; init; }
    public uint Id { get; init; }
    public bool Extended { get; init; }
    public required string Name { get; init; }
    public int Dlc { get; init; }
    public string IdHex => $"0x{Id:X}";
    public string IdDecimal => Id.ToString(CultureInfo.InvariantCulture);
    public string FrameType => Extended ? "扩展" : "标准";
    public string DlcDisplay => NumericDisplay.Raw((ulong)Dlc, 2);
    public List<DbcSignal> Signals { get; } = new();
    public IReadOnlyList<DbcValue> Decode(byte[] data)
    {
        // A length mismatch yields one placeholder row per signal instead of decoding.
        if (data.Length != Dlc) return Signals.Select(s => new DbcValue(s.Name, "--", "--", "--", s.Unit, "", $"DLC不符：收到{data.Length}，定义{Dlc}")).ToArray();
        // Only the first multiplexer signal selects the branch. With no multiplexer, mux is null
        // and every multiplexed signal counts as inactive.
        var mux = Signals.FirstOrDefault(s => s.IsMultiplexer)?.Extract(data);
        return Signals.Select(s =>
        {
            if (s.MultiplexValue is ulong required && required != mux) return new DbcValue(s.Name, "--", "--", "--", s.Unit, "", "复用分支未激活");
            return s.Decode(data);
        }).ToArray();
    }
}
