/*
 * Builds paired hex and decimal text for raw values and byte lists for display.
 * NumericPreviewConverter previews text-box input in the form given by its binding parameter
 * ("bytes", "hex", "volts", anything else decimal). DaltedorInputCard turns an input level into its
 * meaning and numeric state.
 */
using System.Globalization;
using System.Windows.Data;

namespace ZalroDor.Diagnostics;

public static class NumericDisplay
{
    public static string Raw(ulong value, int digits = 2)=>$"HEX 0x{value.ToString($"X{digits}",CultureInfo.InvariantCulture)} / DEC {value}";
    /// <summary>
    /// Negative values show a minus sign and the magnitude in hex, e.g. -10 gives "HEX -0xA / DEC
    /// -10".
    /// </summary>
    public static string Signed(long value)=>value>=0?Raw((ulong)value):$"HEX -0x{-value:X} / DEC {value}";
    public static string Bytes(IEnumerable<byte> bytes)=>"HEX "+string.Join(" ",bytes.Select(b=>b.ToString("X2")))+" / DEC "+string.Join(" ",bytes);
    /// <summary>
    /// Expects hex bytes separated by spaces; byte.Parse throws on a bad token, which callers
    /// catch.
    /// </summary>
    public static string DecimalBytes(string hex)=>string.IsNullOrWhiteSpace(hex)?"":string.Join(" ",hex.Split(' ',StringSplitOptions.RemoveEmptyEntries).Select(b=>byte.Parse(b,NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture)));
    public static string DecimalId(string hex)=>uint.TryParse(hex.Replace("0x","",StringComparison.OrdinalIgnoreCase),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var id)?id.ToString(CultureInfo.InvariantCulture):"--";
}

public sealed class NumericPreviewConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var input=value?.ToString()?.Trim()??""; var mode=(parameter?.ToString())??"dec";
        if(input.Length==0) return "HEX -- / DEC --";
        if(mode=="bytes")
        {
            // "0x", commas and semicolons are removed before parsing; any exception gives "DEC
            // --".
            try { return "DEC "+NumericDisplay.DecimalBytes(input.Replace("0x","",StringComparison.OrdinalIgnoreCase).Replace(',',' ').Replace(';',' ')); }
            catch { return "DEC --"; }
        }
        if(mode=="hex")
        {
            if(!uint.TryParse(input.Replace("0x","",StringComparison.OrdinalIgnoreCase),NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var hex)) return "DEC --";
            return $"DEC {hex}";
        }
        if(mode=="volts")
        {
            // Only 0–5 V is accepted, parsed in the binding culture; as in the DAC send, group
            // separators are not accepted. The value becomes millivolts rounded away from zero,
            // e.g. 2.5005 becomes 2501, shown as 0x09C5 with four digits.
            if(!decimal.TryParse(input,NumberStyles.Number&~NumberStyles.AllowThousands,culture,out var volts)||volts<0m||volts>5m) return "原值 HEX -- / DEC -- mV";
            return "原值 "+NumericDisplay.Raw((ulong)Math.Round(volts*1000m,MidpointRounding.AwayFromZero),4)+" mV";
        }
        // long.MinValue is rejected because its negation has no positive long value.
        if(!long.TryParse(input,NumberStyles.Integer,culture,out var decimalValue) || decimalValue==long.MinValue) return "HEX --";
        return decimalValue>=0 ? $"HEX 0x{decimalValue:X}" : $"HEX -0x{-decimalValue:X}";
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)=>throw new NotSupportedException();
}

public sealed record DaltedorInputCard(string Name,string Pin,string State,string Change,string Lamp,string Background,string Border)
{
    /// <summary>
    /// Low level means normal and high level means fault; any other state text passes through
    /// unchanged.
    /// </summary>
    public string Meaning=>State=="低电平"?"正常":State=="高电平"?"故障":State;
    public string NumericState=>State=="低电平"?"HEX 0x0 / DEC 0":State=="高电平"?"HEX 0x1 / DEC 1":"HEX -- / DEC --";
}
