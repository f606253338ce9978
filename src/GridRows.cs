/*
 * Row records bound to the frame log and signal grids; their extra properties only reformat stored
 * text and the signal definition for display.
 */
using ZalroDor.Diagnostics;

namespace ZalroDor;

public sealed record LogRow(string Time, string Direction, string Id, string Dlc, string Data, string Description, string FrameType = "标准")
{
    public string IdDecimal => NumericDisplay.DecimalId(Id);
    public string DataDecimal => NumericDisplay.DecimalBytes(Data);
    /// <summary>
    /// A DLC that is not an unsigned number is shown unchanged.
    /// </summary>
    public string DlcDisplay => ulong.TryParse(Dlc, out var v) ? NumericDisplay.Raw(v, 2) : Dlc;
}

public sealed record DbcSignalRow(string Name, string Hex, string Decimal, string Physical, string Unit, string Choice, string State, string Time, DbcSignal Definition)
{
    /// <summary>
    /// Example: start 8, length 16, little-endian, unsigned, factor 0.5 and offset -40 give "8|16 /
    /// Intel / unsigned / ×0.5-40"; a zero offset prints as "+0".
    /// </summary>
    public string Packing => $"{Definition.Start}|{Definition.Length} / {(Definition.LittleEndian ? "Intel" : "Motorola")} / {(Definition.Signed ? "signed" : "unsigned")} / ×{Definition.Factor:G6}{Definition.Offset:+0.######;-0.######;+0}";
}
