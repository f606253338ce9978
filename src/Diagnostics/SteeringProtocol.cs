/*
 * Builds and checks 8-byte steering frames. Command validates mode, angle and speed, then packs
 * them with an XOR check byte. TryFeedback verifies that XOR before decoding mode, angle, torque
 * and centring status through Mode and Center.
 */
namespace ZalroDor.Diagnostics;

public static class SteeringProtocol
{
    public static byte Xor(ReadOnlySpan<byte> data) { byte v = 0; foreach (var b in data) v ^= b; return v; }

    public static byte[] Command(byte mode, int angle, int speed, bool center = false)
    {
        // center 只允许助力模式；机械/角度模式为其保留位且应保持 00。
        if (mode is not (0x00 or 0x10 or 0x20) || angle is < -1024 or > 64511 || speed is < 20 or > 250 || center && mode != 0x10)
            throw new ArgumentOutOfRangeException(nameof(angle), "转向模式、角度或速度超出协议范围。");
        // The angle is sent shifted by 1024 as a big-endian value in bytes 3–4: -1024 becomes 00
        // 00 and 0 becomes 04 00.
        int raw = angle + 1024;
        var p = new byte[] { mode, 0, 0, (byte)(raw >> 8), (byte)raw, center ? (byte)0x55 : (byte)0, (byte)speed, 0 };
        // Byte 7 holds the XOR of bytes 0–6, the same check TryFeedback applies.
        p[7] = Xor(p.AsSpan(0, 7));
        return p;
    }

    public static string Mode(byte mode) => mode switch
    {
        0x00 => "机械模式",
        0x01 => "机械模式 / 欠压或供电电流不足",
        0x03 => "仅机械模式 / 转角或扭矩故障",
        0x10 => "助力模式",
        0x13 => "助力模式 / 角度故障",
        0x20 => "角度控制模式",
        0x23 => "角度模式 / 扭矩故障",
        _ => $"未知模式 0x{mode:X2}"
    };

    public static string Center(byte value) => value switch
    {
        0x00 => "未对中",
        0x55 => "已对中",
        0x11 => "对中失败",
        0xEE => "对中成功",
        _ => $"未知 0x{value:X2}"
    };

    public static bool TryFeedback(byte[] data, out string text)
    {
        text = "转向反馈 DLC 应为 8";
        if (data.Length != 8) return false;
        var xorOk = Xor(data.AsSpan(0, 7)) == data[7];
        if (!xorOk)
        {
            text = "转向反馈 XOR 校验错误，不更新状态";
            return false;
        }
        // Angle uses the same big-endian +1024 offset as Command. Torque raw 0x80 decodes to 0.0
        // Nm, and raws 00 and FF are reported as invalid.
        text = $"{Mode(data[0])} [{NumericDisplay.Raw(data[0], 2)}]\n转角 {((data[3] << 8) | data[4]) - 1024}° [原值 {NumericDisplay.Raw((ulong)((data[3] << 8) | data[4]), 4)}]\n扭矩 {(data[1] is > 0 and < 0xFF ? $"{data[1] * 0.1 - 12.8:F1} Nm" : "无效（00/FF）")} [原值 {NumericDisplay.Raw(data[1], 2)}]\n{Center(data[5])} [{NumericDisplay.Raw(data[5], 2)}]";
        return true;
    }
}
