/*
 * Builds one display card per monitored input from a 15-bit state word, and packs five switch
 * states into one command byte. NormalizeMask can reverse the low byte of a legacy word before it
 * is shown. CreateCards uses PinIndex for each card's pin label and Names for its title, and only
 * shows levels when a state exists and is not stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalroDor.Diagnostics;

public static class DaltedorProtocol
{
    public const uint LowSideId = 0x6A7;
    public const uint GpioId = 0x6A6;
    public static readonly string[] Names = ["配电箱安全回路", "左后悬", "电池箱安全回路", "RES 安全回路", "主控盒安全回路", "左急停 / 超行程 / 惯性", "右急停 / 驾驶舱急停", "安全回路末端", "制动舵机电源", "电磁阀电源", "气压传感器电源", "油压传感器电源", "惯导电源", "轮速传感器电源", "气压传感器2电源"];
    public static readonly TimeSpan InputTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Inputs 0–7 map to pins in reverse (input 2 → PD5); inputs 8 and up keep their own number.
    /// </summary>
    public static int PinIndex(int input) => input >= 8 ? input : 7 - input;
    public static ushort NormalizeMask(ushort value, bool legacy)
    {
        if (!legacy)
            return (ushort)(value & 0x7FFF);
        // Legacy words have their low byte bit-reversed while bits 8–14 are kept and bit 15 is
        // dropped, e.g. 0x0101 → 0x0180.
        ushort result = (ushort)(value & 0x7F00);
        for (var bit = 0; bit < 8; bit++)
            if ((value & (1 << bit)) != 0)
                result |= (ushort)(1 << (7 - bit));
        return result;
    }
    public static byte EncodeLowSide(IReadOnlyList<bool> channels)
    {
        if (channels.Count != 5) throw new ArgumentException("必须提供五路开关状态。");
        byte payload = 0;
        // Channel n sets bit n, so [on, off, on, off, off] gives 0x05.
        for (var channel = 0; channel < 5; channel++) if (channels[channel]) payload |= (byte)(1 << channel);
        return payload;
    }
    public static IReadOnlyList<DaltedorInputCard> CreateCards(ushort? state, ushort changed, bool stale) => Enumerable.Range(0, 15).Select(i =>
    {
        // A stale state shows "已超时" and never marks a change, even if bits are set in changed.
        var known = state is not null && !stale;
        var level = (state.GetValueOrDefault() & (1 << i)) != 0;
        var activeChange = known && (changed & (1 << i)) != 0;
        return new DaltedorInputCard(Names[i], $"PD{PinIndex(i)} · IN{i + 1:00}", known ? level ? "高电平" : "低电平" : stale ? "已超时" : "未知", activeChange ? "本周期变化" : known ? "本周期稳定" : "等待上报", known ? level ? "#BA3434" : "#14734B" : "#687382", known ? level ? "#FFF6F6" : "#FFFFFF" : "#F8F9FB", activeChange ? "#C38A2D" : known && level ? "#E9C5C5" : "#DEE2E7");
    }).ToArray();
}
