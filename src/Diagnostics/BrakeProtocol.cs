/*
 * Encodes and describes brake frames of up to 8 bytes, where byte 0 is a node and byte 1 a command
 * code. Parameters are 16-bit words from byte 2, in a byte order the caller chooses. Command
 * builds a frame after range checks, TryRequest describes an outgoing request, and TryFeedback
 * describes a reply. All three share IsCommand, CommandName and Word.
 */
namespace ZalroDor.Diagnostics;

public static class BrakeProtocol
{
    public static bool TryRequest(byte[] data, bool littleEndian, out string text)
    {
        // Called only after the length checks below, so its reads stay inside the array.
        string W(int s) => NumericDisplay.Raw(Word(data, s, littleEndian), 4);
        text = "制动请求长度或指令不符";
        // Node 0xFF is never accepted.
        if (data.Length is < 2 or > 8 || !IsCommand(data[1]) || data[0] == 0xFF) return false;
        // Position/speed needs words at 2 and 4 (6 bytes), current and centre need one word (4),
        // PID needs three (8), and baud rate needs only its code byte at 2 (3).
        int minimum = data[1] switch { 0x01 => 6, 0x03 or 0x08 => 4, 0x05 => 8, 0x09 => 3, _ => 2 };
        if (data.Length < minimum) return false;
        string detail = data[1] switch
        {
            0x01 => $"目标位置 {W(2)} / 速度 {W(4)}（0 最快，1280 最慢）",
            0x02 => "查询当前位置及指令位置",
            0x03 => "设置电流原值 " + W(2),
            0x04 => "查询电流设置（应答命令为 03）",
            0x05 => $"设置 P {W(2)} / I {W(4)} / D {W(6)}",
            0x06 => "查询 P / I / D",
            0x07 => "查询当前位置及当前电流",
            0x08 => "保存中心位置，中心比例 " + W(2) + "（千分比）",
            0x09 => "设置波特率 " + (data[2] switch { 0 => "250 kbit/s", 1 => "500 kbit/s", 2 => "1 Mbit/s", _ => "未知速率" }) + " / 速率码 " + NumericDisplay.Raw(data[2], 2),
            0xFC => "恢复出厂参数",
            0xFD => "广播读取节点 ID",
            0xFE => "修改节点 ID 为 " + NumericDisplay.Raw(data[0], 2),
            _ => ""
        };
        // Out-of-range values still yield a description with a warning suffix, for example a speed
        // word of 1300 or a centre ratio above 1000.
        bool invalid = data[1] == 0x01 && (Word(data, 2, littleEndian) > 32767 || Word(data, 4, littleEndian) > 1280) ||
            data[1] == 0x08 && Word(data, 2, littleEndian) > 1000 || data[1] == 0x09 && data[2] > 2;
        text = $"制动请求 / 节点 {NumericDisplay.Raw(data[0], 2)} / {CommandName(data[1])} [{NumericDisplay.Raw(data[1], 2)}] / {detail}{(data[0] == 0xFE ? " / 广播节点" : "")}{(invalid ? " / 参数超出协议范围" : "")}";
        return true;
    }

    public static bool IsCommand(byte command) => command is >= 0x01 and <= 0x09 or 0xFC or 0xFD or 0xFE;

    public static string CommandName(byte command) => command switch
    {
        0x01 => "位置/速度",
        0x02 => "读取当前位置/指令位置",
        0x03 => "电流/扭矩",
        0x04 => "读取电流设置",
        0x05 => "设置 PID",
        0x06 => "读取 PID",
        0x07 => "读取位置/电流",
        0x08 => "保存中心位置",
        0x09 => "修改波特率",
        0xFC => "恢复出厂",
        0xFD => "读取 ID",
        0xFE => "修改 ID",
        _ => "未知指令"
    };

    public static ushort Word(byte[] data, int offset, bool littleEndian) => littleEndian ? (ushort)(data[offset] | data[offset + 1] << 8) : (ushort)(data[offset] << 8 | data[offset + 1]);

    public static byte[] Command(byte node, byte command, bool littleEndian, params int[] values)
    {
        if (!IsCommand(command) || node == 0xFF)
            throw new ArgumentOutOfRangeException(nameof(command));
        // Each value must fit an unsigned 16-bit word, and at most three fit after the node and
        // command bytes.
        if (values.Length > 3 || values.Any(x => x is < 0 or > 65535))
            throw new ArgumentOutOfRangeException(nameof(values));
        if (command == 0x01 && (values.Length != 2 || values[0] > 32767 || values[1] > 1280)) throw new ArgumentOutOfRangeException(nameof(values));
        if (command == 0x08 && (values.Length != 1 || values[0] > 1000)) throw new ArgumentOutOfRangeException(nameof(values));
        if (command == 0x09 && (values.Length != 1 || values[0] > 2)) throw new ArgumentOutOfRangeException(nameof(values));
        var p = new byte[8]; p[0] = node; p[1] = command;
        // Each value fills two bytes from offset 2 + 2·i. For 1280, big-endian gives 05 00 and
        // little-endian gives 00 05.
        for (int i = 0; i < values.Length; i++) { p[2 + 2 * i] = (byte)(littleEndian ? values[i] : values[i] >> 8); p[3 + 2 * i] = (byte)(littleEndian ? values[i] >> 8 : values[i]); }
        // The baud-rate code is a single byte. In big-endian mode, value 1 would land as 00 01, so
        // it is rewritten to 01 00.
        if (command == 0x09) { p[2] = (byte)values[0]; p[3] = 0; }
        return p;
    }

    public static bool TryFeedback(byte[] data, bool littleEndian, out string text)
    {
        int W(int offset) => Word(data, offset, littleEndian);
        text = "制动反馈长度或指令不符";
        if (data.Length < 2 || !IsCommand(data[1])) return false;
        // Position, current and position/current replies need words at 2 and 4 (6 bytes), and the
        // PID reply needs words up to offset 6 (8 bytes). The factory-reset and ID replies need
        // only node and command.
        int minimum = data[1] is 0x02 or 0x03 or 0x07 ? 6 : data[1] switch { 0x06 => 8, 0xFC or 0xFD or 0xFE => 2, _ => 9 };
        if (data.Length < minimum || data.Length > 8) return false;
        text = data[1] switch
        {
            0x02 => "当前位置：" + NumericDisplay.Raw((ulong)W(2), 4) + "\n指令位置：" + NumericDisplay.Raw((ulong)W(4), 4),
            0x03 => $"当前扭矩原值：{NumericDisplay.Raw((ulong)W(2), 4)}\n设置电流原值：{NumericDisplay.Raw((ulong)W(4), 4)}（04 查询按文档返回 03）",
            0x06 => $"P：{NumericDisplay.Raw((ulong)W(2), 4)}\nI：{NumericDisplay.Raw((ulong)W(4), 4)}\nD：{NumericDisplay.Raw((ulong)W(6), 4)}",
            0x07 => "当前位置：" + NumericDisplay.Raw((ulong)W(2), 4) + "\n当前电流原值：" + NumericDisplay.Raw((ulong)W(4), 4),
            _ => CommandName(data[1]) + " 应答"
        };
        // Prefixes the node and command header to whichever detail text was chosen.
        text = $"节点 {NumericDisplay.Raw(data[0], 2)} / 指令 {NumericDisplay.Raw(data[1], 2)}\n{text}";
        return true;
    }

}
