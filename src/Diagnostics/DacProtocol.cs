/*
 * Parses DAC set requests and replies, returning a success flag, a typed record and a Chinese
 * description. A request arrives either as binary (a channel byte plus little-endian millivolts)
 * or as ASCII text such as "DAC1 2.5V". A reply is a fixed four-byte frame.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalroDor.Diagnostics;

public sealed record DacRequest(byte Channel, ushort Millivolts, bool Binary, bool InRange, string Description);

public sealed record DacReply(byte Channel, ushort Millivolts, bool Success, string Description);

public static class DacProtocol
{
    /// <summary>
    /// Accepts DAC or D, channel 1 or 2, a whole part, an optional fraction and an optional V, with
    /// spaces or tabs around them, ignoring case.
    /// </summary>
    private static readonly Regex TextRequest = new(@"^[ \t]*(?:DAC|D)([12])[ \t]*(\d+)(?:\.(\d*))?[ \t]*V?[ \t]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static string Voltage(ushort value) => (value / 1000m).ToString("F3", CultureInfo.InvariantCulture) + " V";

    public static bool TryRequest(byte[] data, out DacRequest? request, out string description)
    {
        request = null;
        // Set before any check, so every false return except the out-of-range reply carries this
        // text.
        description = "DAC 请求格式错误";
        if (data.Length is < 1 or > 8) return false;
        // Text bytes must be printable or tab, so a frame of three or more bytes that starts with
        // 1 or 2 is always read as binary.
        bool binary = data.Length >= 3 && data[0] is 1 or 2;
        byte channel; uint value;
        if (binary)
        { channel = data[0]; value = data[1] | ((uint)data[2] << 8); }
        else
        {
            // Text ends at the first zero byte, so NUL-padded frames are accepted.
            var end = Array.IndexOf(data, (byte)0); if (end < 0) end = data.Length;
            if (data.Take(end).Any(b => b != 9 && (b < 32 || b > 126))) return false;
            var match = TextRequest.Match(Encoding.ASCII.GetString(data, 0, end));
            if (!match.Success || !uint.TryParse(match.Groups[2].Value, out var whole)) return false;
            channel = byte.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            if (match.Groups[3].Success)
            {
                if (whole > 65) return false;
                // The fraction is padded, then cut to three digits: "2.5" gives 2500 mV, "2.1234"
                // gives 2123, and "2." gives 2000.
                var frac = (match.Groups[3].Value + "000")[..3];
                value = whole * 1000 + uint.Parse(frac, CultureInfo.InvariantCulture);
            }
            else value = whole <= 5 ? whole * 1000 : whole;
            if (value > 65535) return false;
        }
        // Out-of-range values still parse successfully; only InRange and the description record
        // that the board rejects them.
        var inRange = value <= 5000;
        description = $"DAC 设置请求：将 DAC{channel} 目标电压设为 {Voltage((ushort)value)}（{value} mV） / 通道 {NumericDisplay.Raw(channel,2)} / 电压原值 {NumericDisplay.Raw(value,4)}{(binary ? " / 二进制" : " / ASCII 文本")}{(inRange ? "" : " / 超出0—5 V范围，板卡拒绝")}";
        request = new DacRequest(channel, (ushort)value, binary, inRange, description);
        return true;
    }

    public static bool TryReply(byte[] data, out DacReply? reply, out string description)
    {
        reply = null;
        description = "DAC 应答格式错误";
        // Byte 0 is the result (1 success, 0 failure), byte 1 the channel, and bytes 2–3 the
        // little-endian millivolts. A failure reply may carry any value.
        if (data.Length != 4 || data[1] is not (1 or 2) || data[0] > 1) return false;
        var value = (ushort)(data[2] | (data[3] << 8));
        if (data[0] == 1 && value > 5000) { description = "DAC 应答电压超出范围"; return false; }
        description = $"DAC 设置应答：DAC{data[1]} 设置{(data[0] == 1 ? "成功（I2C 写入完成）" : "失败")}，应答电压 {Voltage(value)}（{value} mV） / 结果 {NumericDisplay.Raw(data[0],2)} / 通道 {NumericDisplay.Raw(data[1],2)} / 电压原值 {NumericDisplay.Raw(value,4)}";
        reply = new DacReply(data[1], value, data[0] == 1, description);
        return true;
    }
}
