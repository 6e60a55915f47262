/*
 * Stores game-session history entries as JSON lines, one file per day, and pages them back for one
 * owner scope and recognition id. Append writes a batch under the shared lock, stamping each entry
 * with recognition, observation, revision and time, then prunes day files older than 90 days at
 * most once per day. Read scans the retained day files in name order from a "day:offset" cursor
 * with an optional ":skip" part. It caps both the entries returned and the bytes scanned per call,
 * and returns a cursor to resume from.
 */
using System.Text.Json;
using DorroTia.Client.Contracts;

namespace DorroTia.Client.Service.GameRecognition;

internal sealed class GameSessionHistoryStore(string directory)
{
    private readonly object gate = new();
    private string folder = directory;
    private DateTime prunedDay;
    /// <summary>
    /// Owners starting with "S-1-" are cut at the first '/', so "S-1-5/a" and "S-1-5/b" share one
    /// scope; other owners stay whole.
    /// </summary>
    internal static string OwnerScope(string owner) => owner.StartsWith("S-1-", StringComparison.Ordinal) ? owner.Split('/')[0] : owner;
    internal bool Append(string recognition, Guid observation, long revision, DateTime at, IReadOnlyList<(string Owner,GameSessionHistoryEntry Entry)> entries)
    {
        // An empty batch reports success without touching the disk.
        if(entries.Count==0)return true;
        lock(gate)
        {
            try{
                Directory.CreateDirectory(folder);
                using var f=new FileStream(Path.Combine(folder,$"{at.ToString("yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture)}.jsonl"),FileMode.Append,FileAccess.Write,FileShare.Read);
                // Each record is one UTF-8 JSON object followed by a newline byte (10);
                // Flush(true) asks for the bytes to reach the disk before returning.
                foreach(var v in entries){var json=JsonSerializer.SerializeToUtf8Bytes(new Stored(OwnerScope(v.Owner),v.Entry with{RecognitionId=recognition,ObservationId=observation,Revision=revision,At=at}));f.Write(json);f.WriteByte(10);}f.Flush(true);
                // If cleanup fails, only a warning is traced and prunedDay stays unchanged, so the
                // next append retries; the append itself still returns true.
                if(prunedDay!=at.Date){try{foreach(var(path,_,day)in Files().Where(v=>v.Day<at.Date.AddDays(-90)))File.Delete(path);prunedDay=at.Date;}catch(Exception e)when(e is IOException or UnauthorizedAccessException){System.Diagnostics.Trace.TraceWarning("Game session history cleanup pending: {0}",e.Message);}}return true;
            }catch(Exception e)when(e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException){return false;}
        }
    }
    internal GameSessionSnapshot Read(string owner,GameSessionQuery query,DateTime at,CancellationToken token)
    {
        lock(gate)
        {
            // A limit of zero or less becomes 50, and larger limits are capped at 100.
            var result=new List<GameSessionHistoryEntry>();var c=query.HistoryAfter??"";var next="";var more=false;var partial=false;var limit=query.HistoryLimit<=0?50:Math.Min(query.HistoryLimit,100);try{
                // A cursor with fewer than two parts starts at the oldest file, offset 0; a
                // malformed offset throws FormatException, which is caught below as a gap.
                var parts=c.Split(':');var cursorDay=parts.Length>=2?parts[0]:"";var offset=parts.Length>=2?long.Parse(parts[1],System.Globalization.CultureInfo.InvariantCulture):0;var skip=parts.Length==3&&parts[2]=="skip";long scanned=0;var stop=false;var files=Files().Where(v=>v.Day>=at.Date.AddDays(-90)).OrderBy(v=>v.Basename,StringComparer.Ordinal).ToArray();var scope=OwnerScope(owner);
                // A line that outruns the 2 MiB budget ends the call at that line's start if
                // anything was already scanned; otherwise it is consumed and the cursor gains
                // ":skip", so the next call discards the rest of the line.
                for(int d=0;d<files.Length&&!stop;d++){token.ThrowIfCancellationRequested();var(path,stem,_)=files[d];if(string.CompareOrdinal(stem,cursorDay)<0)continue;if(stem!=cursorDay&&skip){partial=true;skip=false;}using var f=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);if(stem==cursorDay)f.Seek(offset,SeekOrigin.Begin);while(f.Position<f.Length){token.ThrowIfCancellationRequested();long start=f.Position;var b=ReadLine(f,(int)(2097152-scanned),skip,token,out var complete);var consumed=f.Position-start;if(!complete&&!skip&&scanned>0){next=stem+":"+start.ToString(System.Globalization.CultureInfo.InvariantCulture);more=true;stop=true;break;}scanned+=consumed;if(!complete|skip)partial=true;skip=!complete;next=stem+":"+f.Position.ToString(System.Globalization.CultureInfo.InvariantCulture)+(skip?":skip":"");if(complete&&b.Length>0){try{var stored=JsonSerializer.Deserialize<Stored>(b);if(stored?.Owner==scope&&stored.Entry.RecognitionId==query.RecognitionId)result.Add(stored.Entry);}catch(System.Text.Json.JsonException){partial=true;}}if(result.Count>=limit||scanned>=2097152){more=f.Position<f.Length||d+1<files.Length;stop=true;break;}}
                }
            }catch(Exception e)when(e is IOException or UnauthorizedAccessException or FormatException or OverflowException or ArgumentException){partial=true;}
            return new GameSessionSnapshot(query.RecognitionId,!partial,[],[],partial?new[]{"GAME_SESSION_HISTORY_GAP"}:[]){History=result,HistoryNextCursor=more?next:"",HistoryMore=more};
        }
    }
    /// <summary>
    /// Only names that parse exactly as yyyyMMdd are yielded; other .jsonl files are ignored.
    /// </summary>
    private IEnumerable<(string Path,string Basename,DateTime Day)> Files(){if(!Directory.Exists(folder))yield break;foreach(var p in Directory.EnumerateFiles(folder,"????????.jsonl")){var b=Path.GetFileNameWithoutExtension(p);if(DateTime.TryParseExact(b,"yyyyMMdd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var d))yield return(p,b,d);}}
    private static byte[] ReadLine(FileStream s,int remaining,bool discard,CancellationToken token,out bool complete)
    {
        using var ms=new MemoryStream();
        // End of file counts as the end of a line, and cancellation is checked every 4096 bytes.
        for(int n=0;n<remaining;n++){if((n&4095)==0)token.ThrowIfCancellationRequested();int x=s.ReadByte();if(x<0||x==10){complete=true;return discard?[]:ms.ToArray();}if(!discard)ms.WriteByte((byte)x);}
        // Reaching the byte limit without a newline reports an incomplete line with no bytes.
        complete=false;return[];
    }
    private sealed record Stored(string Owner,GameSessionHistoryEntry Entry);
}
