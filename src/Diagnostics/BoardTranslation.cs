/*
 * Turns one board CAN frame into a Chinese description by switching on its identifier. DAC request
 * and reply frames are handed to DacProtocol. Every other known identifier must pass exact length
 * and reserved-bit checks before its fields are formatted. Multi-byte fields are read
 * little-endian, and raw numbers are printed through Raw. An unknown identifier yields an empty
 * string, while a known identifier whose payload fails its checks yields the shared mismatch
 * message.
 */
using System.Linq;

namespace ZalroDor.Diagnostics;

/// <summary>板卡 CAN 报文译码</summary>
public static class BoardTranslation
{
    /// <summary>
    /// Bits 0–4 map to DB1–DB5, so mask 0x05 gives DB1 开 / DB2 关 / DB3 开 / DB4 关 / DB5 关; higher
    /// bits are not shown.
    /// </summary>
    public static string LowSide(byte mask) => string.Join(" / ", Enumerable.Range(0, 5).Select(i =>
        $"DB{i + 1} {((mask & (1 << i)) != 0 ? "开" : "关")}"));

    public static string Describe(uint id, byte[] d, bool legacy = false)
    {
        // Little-endian reads: bytes 0x34, 0x12 give 0x1234. Each case that uses W or L checks the
        // length first, so the indexes stay in range.
        ushort W(int i) => (ushort)(d[i] | (d[i + 1] << 8));
        uint L(int i) => d[i] | ((uint)d[i + 1] << 8) | ((uint)d[i + 2] << 16) | ((uint)d[i + 3] << 24);
        switch (id)
        {
            case 0x6A3:
                // Even when the request is rejected, the out text holds DacProtocol's error
                // message, so it is returned unchanged.
                DacProtocol.TryRequest(d, out _, out var request);
                return request;
            case 0x6A4: DacProtocol.TryReply(d, out _, out var reply); return reply;
            case 0x6A0:
                if (d.Length == 8 && d[0] == 0xA1 && d[1] is 1 or 2)
                    return $"板卡心跳 / 板号 {Raw(d[0],2)} / 协议版本 {Raw(d[1],2)} / 心跳序号 {Raw(W(2),4)} / 上电运行时间 {Raw(L(4),8)} ms";
                break;
            case 0x6A1:
                // The value is millivolts, so 3300 reads as 3.300 V.
                if (d.Length == 2)
                    return $"ADC 输入电压 {W(0)/1000d:F3} V / 分压前电压 {Raw(W(0),4)} mV";
                break;
            case 0x6A2:
                if (d.Length == 4)
                    return $"轮速反馈 / 左前 PA0 {W(0)/1000d:F3} m/s [{Raw(W(0),4)} mm/s] / 右前 PA6 {W(2)/1000d:F3} m/s [{Raw(W(2),4)} mm/s]";
                break;
            case 0x6A5:
                if (d.Length is >= 1 and <= 8)
                {
                    // Only byte 0 selects the lamp state. Frames of up to 8 bytes are accepted,
                    // but any further bytes are only noted as ignored.
                    var status = d[0];
                    var name = status switch
                    {
                        0 => "AS_OFF 关闭 / 全灭",
                        1 => "AS_READY 就绪 / 黄灯常亮",
                        2 => "AS_DRIVING 行驶 / 黄灯 2 Hz 闪烁",
                        3 => "AS_EMERGENCY 紧急 / 蓝灯 2 Hz 闪烁",
                        4 => "AS_FINISHED 完成 / 蓝灯常亮",
                        _ => "无效状态，板卡忽略"
                    };
                    return "ASSI 灯光请求：" + name + " / 状态 " + Raw(d[0],2) + (d.Length > 1 ? " / 后续字节按固件忽略" : "");
                }
                break;
            case 0x6A6:
                if (d.Length == 8)
                {
                    // Both masks pass through NormalizeMask with the legacy flag before the bit
                    // tests. A set bit i means input i+1 is faulted (high), and a set bit in the
                    // changed mask adds the changed-this-cycle note.
                    var mask = DaltedorProtocol.NormalizeMask(W(0), legacy);
                    var changed = DaltedorProtocol.NormalizeMask(W(2), legacy);
                    // Reads DaltedorProtocol.Names at indices 0–14, one per input.
                    var names = string.Join(" / ", Enumerable.Range(0, 15).Select(i =>
                        $"IN{i + 1:00} {DaltedorProtocol.Names[i]}：{((mask & (1 << i)) == 0 ? "正常（低）" : "故障（高）")}{( (changed & (1 << i)) != 0 ? "，本周期变化" : "")}"));
                    return $"DALTEDOR 输入反馈（{(legacy ? "v1 PD→IN" : "v2 IN")}） / 状态掩码 {Raw(W(0),4)} / 变化掩码 {Raw(W(2),4)} / 时间 {Raw(L(4),8)} ms / {names}";
                }
                break;
            case 0x6A7:
                // Bits 5–7 (0xE0) are reserved. A request with them set is still described, but it
                // is flagged as one the board rejects.
                if (d.Length == 1) return "低边输出请求 / 掩码 " + Raw(d[0],2) + " / " + LowSide(d[0]) + ((d[0] & 0xE0) != 0 ? " / 保留位非零，板卡拒绝" : "");
                break;
            case 0x6A8:
                // Unlike 0x6A7, reserved bits set in either byte make the whole frame count as
                // malformed.
                if (d.Length == 8 && (d[0] & 0xE0) == 0 && (d[1] & 0xE0) == 0) return $"低边 GPIO 锁存反馈 / {LowSide(d[0])} / GPIO {Raw(d[0],2)} / 最近指令 {Raw(d[1],2)}（{LowSide(d[1])}） / 序号 {Raw(W(2),4)} / 时间 {Raw(L(4),8)} ms";
                break;
            default:
                return "";
        }
        return "板卡报文格式或字段不符，未更新状态";
    }

    internal static string Raw(ulong value, int digits = 2) => NumericDisplay.Raw(value, digits);
}
