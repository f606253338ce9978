/*
 * Unit tests for the board and actuator protocols: DAC request and reply parsing, Daltedor input
 * cards, mask normalization, low-side encoding, text for each board frame, brake command encoding
 * and decoding, and steering commands with XOR-checked feedback.
 */
using System.Text;
using ZalroDor.Diagnostics;

namespace ZalroDor.Tests;

public class ProtocolTests
{
    [Fact]
    public void DacProtocol_ReadsBinaryAndTextRequestsAndReplies()
    {
        // Binary form: a channel byte, then little-endian millivolts, 0x09C4 = 2500.
        Assert.True(DacProtocol.TryRequest([1, 0xC4, 0x09], out var binary, out _));
        Assert.Equal((1, 2500, true, true), (binary!.Channel, binary.Millivolts, binary.Binary, binary.InRange));
        // The text form accepts lower case and a trailing NUL, and 2.5 V becomes 2500 mV.
        Assert.True(DacProtocol.TryRequest(Encoding.ASCII.GetBytes("d2 2.5v\0"), out var text, out _));
        Assert.Equal((2, 2500, false), (text!.Channel, text.Millivolts, text.Binary));
        // An out-of-range voltage still parses, with InRange false and a rejection note in the
        // text.
        Assert.True(DacProtocol.TryRequest(Encoding.ASCII.GetBytes("D1 6.0V"), out var high, out var highText));
        Assert.Equal((6000, false), (high!.Millivolts, high.InRange));
        Assert.Contains("板卡拒绝", highText);
        // A value without a unit is read as millivolts.
        Assert.True(DacProtocol.TryRequest(Encoding.ASCII.GetBytes("D1 1200"), out var millivolts, out _));
        Assert.Equal(1200, millivolts!.Millivolts);
        Assert.False(DacProtocol.TryRequest(Encoding.ASCII.GetBytes("DAC3 1V"), out _, out _));

        // A reply carries the channel in byte 1 and millivolts in bytes 2–3. At 276, 0x1389 = 5001
        // is refused.
        Assert.True(DacProtocol.TryReply([1, 2, 0xC4, 0x09], out var reply, out _));
        Assert.Equal((2, 2500, true), (reply!.Channel, reply.Millivolts, reply.Success));
        Assert.False(DacProtocol.TryReply([1, 2, 0x89, 0x13], out _, out var tooHigh));
        Assert.Equal("DAC 应答电压超出范围", tooHigh);
        Assert.False(DacProtocol.TryReply([0, 3, 0, 0], out _, out _));
    }

    [Fact]
    public void DaltedorProtocol_BuildsCardsNormalizesMasksAndEncodesLowSide()
    {
        // The second mask marks inputs that changed this cycle: bit 0 is high but stable, and bit
        // 2 is flagged as changed.
        var cards = DaltedorProtocol.CreateCards(0b101, 0b100, false);
        Assert.Equal(("高电平", "故障", "本周期稳定", "#BA3434"), (cards[0].State, cards[0].Meaning, cards[0].Change, cards[0].Lamp));
        Assert.Equal(("低电平", "HEX 0x0 / DEC 0"), (cards[1].State, cards[1].NumericState));
        Assert.Equal(("PD5 · IN03", "本周期变化", "#C38A2D"), (cards[2].Pin, cards[2].Change, cards[2].Border));
        Assert.Equal("PD8 · IN09", cards[8].Pin);
        // Stale data replaces level and change with timeout text and grey colors.
        var stale = DaltedorProtocol.CreateCards(0b101, 0b101, true)[0];
        Assert.Equal(("已超时", "等待上报", "#687382", "#DEE2E7"), (stale.State, stale.Change, stale.Lamp, stale.Border));
        // A null level mask gives the unknown state.
        Assert.Equal("未知", DaltedorProtocol.CreateCards(null, 0, false)[0].State);

        // 0x8101 has bits 0, 8 and 15 set. The legacy mapping moves bit 0 to bit 7, giving 0x0180,
        // while the current mapping keeps bits 0 and 8. Bit 15 is dropped in both cases.
        Assert.Equal(0x0180, DaltedorProtocol.NormalizeMask(0x8101, true));
        Assert.Equal(0x0101, DaltedorProtocol.NormalizeMask(0x8101, false));
        // The first flag is bit 0, so outputs 1 and 3 give 0b101.
        Assert.Equal(0x05, DaltedorProtocol.EncodeLowSide([true, false, true, false, false]));
        // Exactly five flags are required.
        Assert.Throws<ArgumentException>(() => DaltedorProtocol.EncodeLowSide([true, false]));
    }

    [Fact]
    public void BoardTranslation_DescribesEachBoardFrame()
    {
        // Bytes 2–3 hold the little-endian sequence 0x1234, and bytes 4–7 hold the uptime
        // 0x12345678 in milliseconds.
        Assert.Contains("心跳序号 HEX 0x1234 / DEC 4660 / 上电运行时间 HEX 0x12345678 / DEC 305419896 ms",
            BoardTranslation.Describe(0x6A0, [0xA1, 2, 0x34, 0x12, 0x78, 0x56, 0x34, 0x12]));
        // 0x0CE4 = 3300 mV.
        Assert.StartsWith("ADC 输入电压 3.300 V", BoardTranslation.Describe(0x6A1, [0xE4, 0x0C]));
        // 0x03E8 = 1000 mm/s is shown as 1.000 m/s, and 0x07D0 as 2.000 m/s.
        Assert.Contains("左前 PA0 1.000 m/s [HEX 0x03E8 / DEC 1000 mm/s] / 右前 PA6 2.000 m/s", BoardTranslation.Describe(0x6A2, [0xE8, 0x03, 0xD0, 0x07]));
        Assert.Contains("DAC2", BoardTranslation.Describe(0x6A3, [2, 0xC4, 0x09]));
        Assert.Equal("ASSI 灯光请求：AS_DRIVING 行驶 / 黄灯 2 Hz 闪烁 / 状态 HEX 0x02 / DEC 2 / 后续字节按固件忽略", BoardTranslation.Describe(0x6A5, [2, 0]));
        byte[] gpio = [0x01, 0x00, 0x01, 0x00, 0x10, 0, 0, 0];
        Assert.Contains("IN01 配电箱安全回路：故障（高），本周期变化", BoardTranslation.Describe(0x6A6, gpio));
        // The legacy layout maps the same set bit 0 to IN08, which leaves IN01 normal.
        var legacy = BoardTranslation.Describe(0x6A6, gpio, legacy: true);
        Assert.Contains("v1 PD→IN", legacy);
        Assert.Contains("IN08 安全回路末端：故障（高），本周期变化", legacy);
        Assert.Contains("IN01 配电箱安全回路：正常（低）", legacy);
        Assert.Equal("低边输出请求 / 掩码 HEX 0x05 / DEC 5 / DB1 开 / DB2 关 / DB3 开 / DB4 关 / DB5 关", BoardTranslation.Describe(0x6A7, [0x05]));
        // 0x25 sets bit 5, which lies beyond the five outputs.
        Assert.EndsWith("保留位非零，板卡拒绝", BoardTranslation.Describe(0x6A7, [0x25]));
        Assert.Contains("最近指令 HEX 0x03 / DEC 3（DB1 开 / DB2 开 / DB3 关", BoardTranslation.Describe(0x6A8, [0x05, 0x03, 2, 0, 0x10, 0, 0, 0]));
        // The same reserved bit in the command byte rejects the whole frame, and so does the
        // too-short 0x6A1 frame on the next line.
        Assert.Equal("板卡报文格式或字段不符，未更新状态", BoardTranslation.Describe(0x6A8, [0x05, 0x23, 2, 0, 0x10, 0, 0, 0]));
        Assert.Equal("板卡报文格式或字段不符，未更新状态", BoardTranslation.Describe(0x6A1, [1]));
        // IDs outside the board set give an empty string.
        Assert.Equal("", BoardTranslation.Describe(0x123, [1]));
    }

    [Fact]
    public void BrakeProtocol_EncodesAndDescribesFrames()
    {
        // The third argument picks byte order. Little-endian writes position 1000 as E8 03 and
        // speed 1280 as 00 05; big-endian swaps each pair.
        Assert.Equal([1, 1, 0xE8, 0x03, 0x00, 0x05, 0, 0], BrakeProtocol.Command(1, 0x01, true, 1000, 1280));
        Assert.Equal([1, 1, 0x03, 0xE8, 0x05, 0x00, 0, 0], BrakeProtocol.Command(1, 0x01, false, 1000, 1280));
        // Command 0x09 takes a single-byte value.
        Assert.Equal([1, 9, 1, 0, 0, 0, 0, 0], BrakeProtocol.Command(1, 0x09, false, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => BrakeProtocol.Command(0xFF, 0x02, true));
        // 1280 is the largest accepted speed.
        Assert.Throws<ArgumentOutOfRangeException>(() => BrakeProtocol.Command(1, 0x01, true, 0, 1281));

        // A speed of 0x0514 = 1300 still decodes, and the text ends with an out-of-range note.
        Assert.True(BrakeProtocol.TryRequest([1, 1, 0xE8, 0x03, 0x14, 0x05], true, out var request));
        Assert.Contains("目标位置 HEX 0x03E8 / DEC 1000 / 速度 HEX 0x0514 / DEC 1300", request);
        Assert.EndsWith("参数超出协议范围", request);
        Assert.False(BrakeProtocol.TryRequest([1, 5, 0, 0], true, out _));

        // Big-endian feedback: current position in bytes 2–3, commanded position in bytes 4–5.
        Assert.True(BrakeProtocol.TryFeedback([1, 2, 0x03, 0xE8, 0, 0], false, out var feedback));
        Assert.Equal("节点 HEX 0x01 / DEC 1 / 指令 HEX 0x02 / DEC 2\n当前位置：HEX 0x03E8 / DEC 1000\n指令位置：HEX 0x0000 / DEC 0", feedback);
        Assert.False(BrakeProtocol.TryFeedback([1, 1, 0, 0, 0, 0, 0, 0], true, out _));
    }

    [Fact]
    public void SteeringProtocol_EncodesCommandsAndChecksFeedback()
    {
        // The angle is sent as angle + 1024, so 90 becomes 0x045A, big-endian in bytes 3–4. Byte 7
        // is the XOR of bytes 0–6: 0x20 ^ 0x04 ^ 0x5A ^ 0x64 = 0x1A.
        Assert.Equal([0x20, 0, 0, 0x04, 0x5A, 0, 100, 0x1A], SteeringProtocol.Command(0x20, 90, 100));
        // A third argument of 10 is refused, while 100 is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => SteeringProtocol.Command(0x20, 0, 10));
        // 64512 + 1024 = 65536, which no longer fits in 16 bits.
        Assert.Throws<ArgumentOutOfRangeException>(() => SteeringProtocol.Command(0x20, 64512, 100));
        Assert.Throws<ArgumentOutOfRangeException>(() => SteeringProtocol.Command(0x20, 0, 100, center: true));

        // A raw torque of 0x80 = 128 reads as 0.0 Nm, and bytes 0–6 XOR to 0xCF.
        Assert.True(SteeringProtocol.TryFeedback([0x20, 0x80, 0, 0x04, 0x5A, 0x55, 100, 0xCF], out var text));
        Assert.Equal("角度控制模式 [HEX 0x20 / DEC 32]\n转角 90° [原值 HEX 0x045A / DEC 1114]\n扭矩 0.0 Nm [原值 HEX 0x80 / DEC 128]\n已对中 [HEX 0x55 / DEC 85]", text);
        // Changing only the checksum byte rejects the frame without updating state.
        Assert.False(SteeringProtocol.TryFeedback([0x20, 0x80, 0, 0x04, 0x5A, 0x55, 100, 0xCE], out var mismatch));
        Assert.Equal("转向反馈 XOR 校验错误，不更新状态", mismatch);
    }
}
