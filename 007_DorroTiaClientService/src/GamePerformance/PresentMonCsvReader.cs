/*
 * Turns PresentMon CSV text into PresentMonInput rows for the process named in one capture
 * binding. Read treats the first line as the header and builds a Parser from it. It then hands
 * every later line to that parser and drops the null results, which are blank lines and rows from
 * other processes. The parser maps header names to column indexes, ignoring case, and demands four
 * columns. A bad data line becomes an error result tagged with its line number instead of an
 * exception. Fields does the comma and quote splitting for both header and data lines.
 */
using System.Globalization;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GamePerformance;

internal static class PresentMonCsvReader
{
    internal const string UpstreamCommit = "9db97248df5322a0aa1581d9141d1de6b058085b";
    internal static IEnumerable<PresentMonInput> Read(TextReader reader, PerformanceCaptureBinding binding)
    {
        // Because this is an iterator, a missing header or a bad header throws on first
        // enumeration, not when Read is called.
        Parser parser = new(reader.ReadLine() ?? throw new InvalidDataException("PRESENTMON_HEADER_MISSING"), binding);
        for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            PresentMonInput? row = parser.ReadLine(line);
            if (row is not null)
            {
                yield return row;
            }
        }
    }
    internal sealed class Parser
    {
        private readonly PerformanceCaptureBinding binding;
        private readonly Dictionary<string, int> columns;
        private readonly int fieldCount;
        private int lineNumber = 1;
        internal Parser(string headerLine, PerformanceCaptureBinding binding)
        {
            this.binding = binding;
            // Strips a leading byte-order mark so the first column name still matches.
            string[]? headers = Fields(headerLine.TrimStart('\uFEFF'));
            // Names differing only in case count as duplicates, which the case-insensitive
            // dictionary below could not hold.
            if (headers is null || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Length)
            {
                throw new InvalidDataException("PRESENTMON_HEADER_INVALID");
            }
            fieldCount = headers.Length;
            columns = headers.Select((string name, int i) => (name, i)).ToDictionary(v => v.name, v => v.i, StringComparer.OrdinalIgnoreCase);
            string[] required = ["ProcessID", "SwapChainAddress", "TimeInSeconds", "msBetweenPresents"];
            foreach (string name in required)
            {
                if (!columns.ContainsKey(name))
                {
                    throw new InvalidDataException("PRESENTMON_V1_PRESENT_INTERVALS_REQUIRED");
                }
            }
        }
        internal PresentMonInput? ReadLine(string line)
        {
            ++lineNumber;
            // A blank line still advances lineNumber, so later error numbers stay aligned with the
            // file.
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }
            string[]? fields = Fields(line);
            // Every row must have exactly as many fields as the header, or column indexes would
            // point at the wrong values.
            if (fields is null || fields.Length != fieldCount)
            {
                return new(null, "MalformedCsvRow", lineNumber);
            }
            // NumberStyles.None rejects signs and whitespace, so "-1" or " 12" is an error and not
            // a skip.
            if (!uint.TryParse(fields[columns["ProcessID"]], NumberStyles.None, CultureInfo.InvariantCulture, out uint process))
            {
                return new(null, "InvalidProcessId", lineNumber);
            }
            // A well-formed row from another process is silently ignored.
            if (process != binding.Process.ProcessId)
            {
                return null;
            }
            string rawSwapChain = fields[columns["SwapChainAddress"]];
            // A "0x" prefix switches to hex, so "0x1A" is read as 26, while an unprefixed "26" is
            // read as decimal.
            bool hex = rawSwapChain.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            // The product check catches seconds that are finite but overflow when scaled, such as
            // 1e306, which becomes infinity after multiplying by 1000.
            if (!ulong.TryParse(hex ? rawSwapChain[2..] : rawSwapChain, hex ? NumberStyles.HexNumber : NumberStyles.None, CultureInfo.InvariantCulture, out ulong swap) || !Number(fields[columns["TimeInSeconds"]], out double seconds) || seconds < 0 || !Number(fields[columns["msBetweenPresents"]], out double interval) || interval < 0 || !double.IsFinite(seconds * 1000.0))
            {
                return new(null, "InvalidFrameMetric", lineNumber);
            }
            bool? dropped = null;
            if (columns.TryGetValue("Dropped", out int dropIndex))
            {
                // The Dropped column is optional, but when present only the exact texts "0" and
                // "1" are accepted.
                dropped = fields[dropIndex] switch { "0" => false, "1" => true, _ => null };
                if (dropped is null)
                {
                    return new(null, "InvalidDroppedFlag", lineNumber);
                }
            }
            // Seconds become milliseconds here (1.5 becomes 1500.0), while the interval is already
            // in milliseconds.
            return new(new PerformanceFrame(binding, swap, seconds * 1000.0, interval, dropped), null, lineNumber);
        }
    }
    /// <summary>
    /// TryParse accepts "NaN" and "Infinity", so the finiteness test is what rejects them.
    /// </summary>
    private static bool Number(string text, out double number) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && double.IsFinite(number);
    /// <summary>
    /// Returns null on bad quoting. A quote may only open a field, and a doubled quote inside is a
    /// literal: `a,"b,c",""""` gives a, b,c and ". Both `a"b` and `"x"y` return null, as does an
    /// unterminated quote.
    /// </summary>
    private static string[]? Fields(string text)
    {
        List<string> result = []; var field=new System.Text.StringBuilder();bool quoted=false;bool closed=false;
        for(int i=0;i<text.Length;i++){ char c=text[i];
            if(quoted){ if(c!='"')field.Append(c); else if(i+1<text.Length&&text[i+1]=='"'){field.Append('"');i++;} else {quoted=false;closed=true;} continue; }
            if(c==','){result.Add(field.ToString());field.Clear();closed=false;continue;}
            if(c=='"'&&field.Length==0&&closed==false){quoted=true;continue;}
            if(closed||c=='"')return null; field.Append(c);
        }
        if(quoted)return null; result.Add(field.ToString());return [.. result];
    }
}
