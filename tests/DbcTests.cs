/*
 * Tests for DbcDatabase parsing and decoding: a small inline DBC covers Intel and Motorola byte
 * order, signed and float signals, a multiplexer and a value table. Malformed input must throw
 * FormatException naming the bad line, and a DBC file shipped with the tests must give the same
 * hex and decimal values as BoardTranslation.
 */
using ZalroDor.Diagnostics;

namespace ZalroDor.Tests;

public class DbcTests
{
    private const string Sample = """
        BO_ 291 Sample: 8 NODE
         SG_ Mux M : 0|2@1+ (1,0) [0|3] "" NODE
         SG_ Mode : 2|2@1+ (1,0) [0|3] "" NODE
         SG_ Temperature m1 : 8|12@1- (0.5,-1) [-100|100] "\"C\"" NODE
         SG_ Speed m2 : 23|12@0+ (1,0) [0|4095] "rpm" NODE
         SG_ Gain : 32|32@1+ (1,0) [0|0] "" NODE
        VAL_ 291 Mode 1 "On" 2 "Off" ;
        SIG_VALTYPE_ 291 Gain : 1;
        """;

    /// <summary>
    /// Empty unit and choice fields keep their separating spaces, so expected rows such as "Mux 0x1
    /// 1 1   ..." contain runs of spaces.
    /// </summary>
    private static string Row(DbcValue value) => $"{value.Name} {value.Hex} {value.Decimal} {value.Physical} {value.Unit} {value.Choice} {value.State}";

    [Fact]
    public void DbcDatabase_ParsesAndDecodesIntelMotorolaSignedMultiplexedAndFloatSignals()
    {
        var message = DbcDatabase.Parse(Sample).Find(291, false)!;

        // Traced: Mux is bits 0–1 of 0x05, giving 1, and Mode is bits 2–3, also 1 ("On").
        // Temperature spans bits 8–19, 0xFFF, which is -1 as a signed 12-bit value and scales to
        // -1 × 0.5 − 1 = -1.5. Speed belongs to branch m2 and is inactive. Gain reads bytes 4–7 as
        // the float 0x3FC00000 = 1.5.
        Assert.Equal(["Mux 0x1 1 1   已更新", "Mode 0x1 1 1  On 已更新", "Temperature 0xFFF -1 -1.5 \"C\"  已更新", "Speed -- -- -- rpm  复用分支未激活", "Gain 0x3FC00000 1069547520 1.5   已更新"],
            message.Decode([0x05, 0xFF, 0x0F, 0, 0x00, 0x00, 0xC0, 0x3F]).Select(Row));
        // With Mux 2, Speed is read Motorola-style from start bit 23: all of 0xAB, then the top
        // nibble of 0xC0, giving 0xABC = 2748. Temperature (m1) becomes inactive.
        var branch2 = message.Decode([0x02, 0, 0xAB, 0xC0, 0, 0, 0, 0]);
        Assert.Equal(("0xABC", "2748"), (branch2[3].Hex, branch2[3].Decimal));
        Assert.Equal("复用分支未激活", branch2[2].State);
        Assert.Equal("DLC不符：收到2，定义8", message.Decode([0, 0])[0].State);
        // 0xCC in bits 8–19 is raw 204 and positive, so 204 × 0.5 − 1 = 101, above the declared
        // maximum of 100.
        var high = message.Decode([0x01, 0xCC, 0x00, 0, 0, 0, 0, 0]);
        Assert.Equal(("101", "超出 DBC 范围"), (high[2].Physical, high[2].State));
    }

    [Fact]
    public void DbcDatabase_RejectsBadLinesNamingTheLine()
    {
        // A 2-byte message has 16 bits, but a signal at 12|8 reaches bit 19.
        var outside = Assert.Throws<FormatException>(() => DbcDatabase.Parse("BO_ 291 Sample: 2 NODE\n SG_ Late : 12|8@1+ (1,0) [0|1] \"\" NODE"));
        Assert.Equal("DBC 第2行：信号位越过报文DLC。", outside.Message);
        Assert.Contains("第9行", Assert.Throws<FormatException>(() => DbcDatabase.Parse(Sample.Replace("SIG_VALTYPE_ 291 Gain : 1;", "\nVAL_ 291 Missing 1 \"x\" ;"))).Message);
        // 2048 is one past 2047, the largest 11-bit identifier.
        Assert.Contains("第1行", Assert.Throws<FormatException>(() => DbcDatabase.Parse("BO_ 2048 Wide: 8 NODE")).Message);
    }

    [Fact]
    public void BuiltinDbc_DecodesBoardFramesAsBoardTranslationDoes()
    {
        var database = DbcDatabase.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DALTEDOR_ACQ_DAC.dbc")));
        // Exactly nine messages are expected, 0x6A0 through 0x6A8, in this order.
        Assert.Equal(Enumerable.Range(0x6A0, 9).Select(id => (uint)id), database.Messages.Select(message => message.Id));
        foreach (var (id, data) in new (uint, byte[])[] { (0x6A0, [0xA1, 2, 0x34, 0x12, 0x78, 0x56, 0x34, 0x12]), (0x6A8, [0x05, 0x03, 2, 0, 0x10, 0, 0, 0]) })
        {
            var description = BoardTranslation.Describe(id, data);
            Assert.All(database.Find(id, false)!.Decode(data), value => Assert.Contains($"HEX {value.Hex} / DEC {value.Decimal}", description));
        }
        Assert.Equal("AS_DRIVING", database.Find(0x6A5, false)!.Decode([2])[0].Choice);
    }
}
