/*
 * Parses text read from a game's timing display into a signed millisecond offset or an input
 * count, returning null for any text outside the accepted forms or ranges.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace Soltanix.Core;
/// <summary>
/// Whitespace is removed and dash variants become '-'. EARLY/FAST yields negative and LATE/SLOW
/// positive, so "EARLY12MS" gives -12. A sign that contradicts the word, a bare unsigned nonzero
/// value, or a magnitude over 150 gives null.
/// </summary>
public static class GameTimingParser { public static double? Offset(string raw) { string text=Regex.Replace(raw.Trim(),@"\s+","").ToUpperInvariant().Replace('−','-').Replace('–','-'); if(Regex.IsMatch(text,"^[+-]?O(?:\\.0+)?MS$")) return 0; var m=Regex.Match(text,"^(?<direction>EARLY|LATE|FAST|SLOW)?(?<value>[+-]?\\d{1,3}(?:\\.\\d{1,3})?)MS$"); if(!m.Success || !double.TryParse(m.Groups["value"].Value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out double v) || Math.Abs(v)>150)return null; string number=m.Groups["value"].Value,d=m.Groups["direction"].Value; if(d.Length>0){bool early=d is "EARLY" or "FAST"; if(number.StartsWith('-') && !early || number.StartsWith('+') && early) return null; return early?-Math.Abs(v):Math.Abs(v);}return v==0||number.StartsWith('+')||number.StartsWith('-')?v:null; }
 /// <summary>
 /// Commas and whitespace are removed, so "1,234" gives 1234; only 1 to 7 ASCII digits up to
 /// 1,000,000 pass.
 /// </summary>
 public static int? Count(string raw)=>Regex.Replace(raw,@"\s+|,", "") is {Length:>0 and <=7} s && s.All(char.IsAsciiDigit) && int.TryParse(s,out int c)&&c<=1000000?c:null; }
