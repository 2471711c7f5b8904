/*
 * Checks and repairs the game's base package files against a remote ZIP archive, downloading only
 * the byte ranges it needs. LoadBaseIndexAsync reads the archive tail with HTTP range requests to
 * find the central directory, falling back to the ZIP64 records when 32-bit fields are saturated,
 * and caches that directory on disk keyed by the manifest hash. ParseCentralDirectory turns it
 * into entries that each carry their byte span in the archive. CheckBaseAsync filters entries
 * through BaseSkip and compares local files by size or CRC-32, returning the mismatches ordered by
 * archive offset. RepairBaseAsync merges those into nearby runs, downloads each run to a temporary
 * slice, and ExtractEntryFromSlice decompresses and verifies every entry into place, while worker
 * threads update the progress counters through Interlocked.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BravoFen;

public partial class MainWindow : Window
{
    // ---------------------------- constantes
    const string BaseCdCache = "Launcher.basecd";
    /// <summary>
    /// The environment variable overrides the default root, and every derived URL below is built by
    /// plain concatenation, so an override without a trailing '/' would glue the file names onto
    /// the last path segment.
    /// </summary>
    static readonly string BaseUrl = Environment.GetEnvironmentVariable("BRAVOFEN_URL") ?? "https://game.example/launcher/";
    static readonly string ManifestUrl = BaseUrl + "manifest.json";
    static readonly string FeedUrl = BaseUrl + "feed.php";
    static readonly string FilesBaseUrl = BaseUrl + "files/";
    static readonly string ExtrasBaseUrl = BaseUrl + "extras/";
    static readonly string LauncherSelfUrl = BaseUrl + "Launcher.exe";
    const string SiteUrl = "https://game.example";
    const string VersionFile = "Version.txt";
    const string LogFile = "Launcher.log";

    const string LauncherBuild = "2.1.4";
    static readonly string MirrorBaseUrl = Environment.GetEnvironmentVariable("BRAVOFEN_MIRROR_URL") ?? "https://dl.game.example/launcher/";
    static volatile bool _cdnSlow;
    /// <summary>
    /// Used by DownloadRangeToFileAsync: four tries, with a wait of 600, 1200, 1800 and 2400 ms
    /// after each failed one.
    /// </summary>
    const int MaxDownloadAttempts = 4;
    /// <summary>
    /// BaseSkip matches these against the first segment of the lower-cased path only, and only when
    /// something lies below that segment.
    /// </summary>
    static readonly string[] BaseSkipRootDirs =
        { "workshop", "logs", "lomac_tools", "programs_aquasafe", "_externalsymbols" };
    /// <summary>
    /// BaseSkip matches these against every directory segment of the path, never against the file
    /// name itself.
    /// </summary>
    static readonly string[] BaseSkipDirs =
    {
        "programs", "crosslum", "lexica", "mapas", "scripts", "cutscenes", "stories",
        "intro", "sounds", "sonidos", "sound_ui", "ui", "wallpapers", "chinese", "aquasafe"
    };
    /// <summary>
    /// Exact lower-case file names, skipped in any directory.
    /// </summary>
    static readonly string[] BaseSkipNames =
    {
        "paths.cfg", "mensajes.cfg", "download_button.jpg", "servidor77_btn2_w.jpg", "button_download.jpg"
    };
    /// <summary>
    /// Suffix match against the whole lower-cased path.
    /// </summary>
    static readonly string[] BaseSkipExt = { ".w32", ".scn", ".log" };

    int _filesDone, _filesTotal;

    static readonly string StatusUrl = BaseUrl + "status.json";
    /// <summary>
    /// Dedicated client for range requests, allowing up to 8 connections per server, which is above
    /// the 4 concurrent slice downloads RepairBaseAsync runs.
    /// </summary>
    static readonly HttpClient RangeHttp = new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        MaxConnectionsPerServer = 8
    }){ Timeout = TimeSpan.FromSeconds(10) };
    static readonly HttpClient Http = CreateClient(TimeSpan.FromMinutes(30));
    static readonly HttpClient StatusHttp = CreateClient(TimeSpan.FromSeconds(4));
    string _srvStatus = "auto";
    readonly string? _requestedExe;
    Manifest? _manifest;
    Feed? _feed;
    bool _showEvents;
    long _bytesDone, _bytesTotal, _speedMark;
    double _speed;
    TaskCompletionSource<bool>? _pauseGate;
    Action? _onBtn1;
    Action? _onBtn2;
    static readonly Dictionary<string, string[]>? Tx;
    static readonly Dictionary<string, string>? NavIcons;
    static readonly string[]? Thumbs;
    DispatcherTimer? _autoTimer;
    int _autoLeft;
    const string IndexFile = "Launcher.index";
    bool _forceVerify;
    DispatcherTimer? _toastTimer;
    static readonly object LogLock = new();
    static readonly string[]? ProtectedNames;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(nint h, uint flags, StringBuilder name, ref uint size);

    /// <summary>
    /// Applies one manifest skip rule to a path that BaseSkip has already lower-cased with '/'
    /// separators. "*.dds" matches any path ending in ".dds". "/maps/" matches only paths starting
    /// with "maps/". "cache/" matches "cache/x" or "a/cache/x". Anything else must equal the bare
    /// file name or the full path.
    /// </summary>
    static bool BaseSkipRule(string lo, string fileName, string rule)
    {
        rule = rule.Trim().Replace('\\', '/').ToLowerInvariant();
        if (rule.Length == 0) return false;
        if (rule.StartsWith("*.")) return lo.EndsWith(rule.Substring(1));
        if (rule.StartsWith('/') && rule.EndsWith('/')) return lo.StartsWith(rule.Substring(1));
        if (rule.EndsWith('/')) return lo.StartsWith(rule) || lo.Contains("/" + rule);
        return fileName == rule || lo == rule;
    }

    static string BaseUrlOf(ManifestBase b) =>
        b.Url.StartsWith("https://") ? b.Url : BaseUrl + b.Url;

    /// <summary>
    /// Fetches the inclusive byte range from..to. It fails when the Content-Range total differs
    /// from expectTotal, which catches an archive replaced on the server, and when the body length
    /// is not to-from+1. For example, 100..199 must return exactly 100 bytes. A response without
    /// Content-Range yields a total of 0 and is rejected.
    /// </summary>
    static async Task<byte[]> GetRangeAsync(string url, long from, long to, long expectTotal)
    {
        // Captured by the lambda, so the bytes from the attempt that succeeded inside
        // WithRetryAsync are the ones returned.
        var data = Array.Empty<byte>();
        await WithRetryAsync(async () =>
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, to);
            using var r = await RangeHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            if (!r.IsSuccessStatusCode) throw new Exception("HTTP " + (int)r.StatusCode);
            long total = r.Content.Headers.ContentRange?.Length ?? 0;
            if (expectTotal > 0 && total != expectTotal) throw new Exception("Tamanho do arquivo não bate");
            data = await r.Content.ReadAsByteArrayAsync();
            if (data.Length != to - from + 1) throw new Exception("Faixa curta");
        }, "Indice do pacote");
        return data;
    }

    // Indice do pacote via ranges: EOCD -> diretorio central -> offsets dos locais (proximo central).
    static async Task<BaseIndex> LoadBaseIndexAsync(ManifestBase b)
    {
        string url = BaseUrlOf(b);
        string cache = Path.Combine(Dir, BaseCdCache);
        byte[]? cd = null;
        try
        {
            // The cache holds the lower-cased manifest hash and "\n", followed by the 8-byte
            // offset and the raw central directory. It is reused only when that header matches the
            // current hash, so a new package version forces a fresh download.
            if (File.Exists(cache))
            {
                byte[] c = await File.ReadAllBytesAsync(cache);
                byte[] head = Encoding.ASCII.GetBytes((b.Hash ?? "").ToLowerInvariant() + "\n");
                if (c.Length > head.Length && c.AsSpan(0, head.Length).SequenceEqual(head))
                    cd = c[head.Length..];
            }
        }
        catch { cd = null; }
        // Any read failure above leaves cd null and falls through to the network path.
        if (cd == null)
        {
        long size = b.Size;
        // Reads the last 64 KiB, or the whole file if it is smaller, where the
        // end-of-central-directory record sits. For a 10 MiB archive this requests bytes
        // size-65536 through size-1.
        long tail = Math.Min(size, 65536);
        byte[] t = await GetRangeAsync(url, size - tail, size - 1, size);
        int eocd = -1;
        // Scans backwards from the last position where a 22-byte record still fits, so the
        // signature closest to the end wins.
        for (int i = t.Length - 22; i >= 0; i--)
            if (BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(i)) == 0x06054b50) { eocd = i; break; }
        if (eocd < 0) throw new Exception("Fim do diretorio do pacote nao encontrado");
        // EOCD offset 12 holds the central directory size and offset 16 holds its absolute start.
        // Offset 10, checked next, holds the total entry count.
        long cdLen = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(eocd + 12));
        long cdOff = BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(eocd + 16));
        // A saturated field means the real value lives in the ZIP64 end record.
        if (cdOff == 0xFFFFFFFF || cdLen == 0xFFFFFFFF || BinaryPrimitives.ReadUInt16LittleEndian(t.AsSpan(eocd + 10)) == 0xFFFF)
        {
            // The ZIP64 locator is the 20 bytes directly before the EOCD. Its offset 8 gives the
            // absolute position of the 56-byte ZIP64 end record, whose offsets 40 and 48 hold the
            // 64-bit directory size and start.
            int loc = eocd - 20;
            if (loc < 0 || BinaryPrimitives.ReadUInt32LittleEndian(t.AsSpan(loc)) != 0x07064b50)
                throw new Exception("Localizador ZIP64 nao encontrado");
            long z64 = (long)BinaryPrimitives.ReadUInt64LittleEndian(t.AsSpan(loc + 8));
            byte[] rec = await GetRangeAsync(url, z64, z64 + 55, size);
            if (BinaryPrimitives.ReadUInt32LittleEndian(rec) != 0x06064b50) throw new Exception("Registro ZIP64 invalido");
            cdLen = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(40));
            cdOff = (long)BinaryPrimitives.ReadUInt64LittleEndian(rec.AsSpan(48));
        }
        byte[] blob = await GetRangeAsync(url, cdOff, cdOff + cdLen - 1, size);
        // The directory start is prepended as 8 bytes so ParseCentralDirectory can end the last
        // entry's span just before it.
        cd = new byte[8 + blob.Length];
        BinaryPrimitives.WriteInt64LittleEndian(cd, cdOff);
        blob.CopyTo(cd, 8);
        try
        {
            byte[] head = Encoding.ASCII.GetBytes((b.Hash ?? "").ToLowerInvariant() + "\n");
            // The cache is written to .tmp and then moved, so an interrupted write never leaves a
            // file whose header matches. A failure here is only logged, and the freshly downloaded
            // directory is still used.
            using var fw = File.Create(cache + ".tmp");
            fw.Write(head); fw.Write(cd); fw.Close();
            File.Move(cache + ".tmp", cache, true);
        }
        catch (Exception ex) { Log("Indice do pacote nao gravado: " + ex.Message); }
        }
        return ParseCentralDirectory(cd, url, b.Size);
    }

    // [8 bytes = cdOffset][diretorio central bruto] -> indice ordenado por offset do local.
    static BaseIndex ParseCentralDirectory(byte[] blob, string url, long zipSize)
    {
        long cdOff = BinaryPrimitives.ReadInt64LittleEndian(blob);
        var b = blob.AsSpan(8);
        var raw = new List<(string name, int method, uint crc, long csize, long usize, long local)>();
        int p = 0;
        // Each header has 46 fixed bytes, then the name, extra and comment fields. The loop stops
        // at the first missing signature or at a header that would run past the buffer.
        while (p + 46 <= b.Length && BinaryPrimitives.ReadUInt32LittleEndian(b[p..]) == 0x02014b50)
        {
            int method = BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 10)..]);
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(b[(p + 16)..]);
            long csize = BinaryPrimitives.ReadUInt32LittleEndian(b[(p + 20)..]);
            long usize = BinaryPrimitives.ReadUInt32LittleEndian(b[(p + 24)..]);
            int nLen = BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 28)..]);
            int exLen = BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 30)..]);
            int cmLen = BinaryPrimitives.ReadUInt16LittleEndian(b[(p + 32)..]);
            // Offset 42 is where the entry's local header starts in the archive.
            long local = BinaryPrimitives.ReadUInt32LittleEndian(b[(p + 42)..]);
            string name = Encoding.UTF8.GetString(b.Slice(p + 46, nLen));
            var ex = b.Slice(p + 46 + nLen, exLen);
            int q = 0;
            // Walks the extra-field records. A ZIP64 record (tag 1) lists 64-bit values only for
            // fields saturated to 0xFFFFFFFF, in the order uncompressed size, compressed size,
            // local offset, so r advances only past the values present.
            while (q + 4 <= ex.Length)
            {
                ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(ex[q..]);
                int ln = BinaryPrimitives.ReadUInt16LittleEndian(ex[(q + 2)..]);
                if (tag == 0x0001)
                {
                    int r = q + 4;
                    if (usize == 0xFFFFFFFF) { usize = (long)BinaryPrimitives.ReadUInt64LittleEndian(ex[r..]); r += 8; }
                    if (csize == 0xFFFFFFFF) { csize = (long)BinaryPrimitives.ReadUInt64LittleEndian(ex[r..]); r += 8; }
                    if (local == 0xFFFFFFFF) local = (long)BinaryPrimitives.ReadUInt64LittleEndian(ex[r..]);
                }
                q += 4 + ln;
            }
            raw.Add((name, method, crc, csize, usize, local));
            p += 46 + nLen + exLen + cmLen;
        }
        if (raw.Count == 0) throw new Exception("Diretorio do pacote vazio");
        // Each entry's span runs to the byte before the next local header in offset order, and the
        // last entry runs to just before the central directory. For example, offsets 0, 500 and
        // 900 with the directory at 2000 give ends 499, 899 and 1999. A span covers the local
        // header, the data and anything that follows the data.
        var offsets = raw.Select(r => r.local).OrderBy(o => o).ToArray();
        var idx = new BaseIndex { Url = url, ZipSize = zipSize };
        foreach (var r in raw)
        {
            int pos = Array.BinarySearch(offsets, r.local);
            long end = (pos + 1 < offsets.Length ? offsets[pos + 1] : cdOff) - 1;
            idx.Entries.Add(new BaseEntry(r.name, r.method, r.crc, r.csize, r.usize, r.local, end));
        }
        return idx;
    }

    /// <summary>
    /// Returns true when the entry is excluded from checking. On false, abs holds the destination
    /// path produced by IsSafeExtraPath. The tests run in order: directory entries, manifest
    /// extras, root directories, any directory segment, names, extensions, log and debug text
    /// files, manifest rules, and finally path safety.
    /// </summary>
    bool BaseSkip(string name, HashSet<string> extras, out string abs)
    {
        abs = ""; string n = name.Replace('\\', '/');
        if (n.EndsWith('/')) return true;
        string lo = n.ToLowerInvariant();
        // Paths listed as manifest extras are compared in the same lower-case, '/'-separated form
        // that CheckBaseAsync builds.
        if (extras.Contains(lo)) return true;
        var segs = lo.Split('/'); string file = segs[^1];
        // "workshop/x.dat" is skipped, but a root file named just "workshop" is not, because of
        // the Length check.
        if (BaseSkipRootDirs.Contains(segs[0]) && segs.Length > 1) return true;
        // The last segment is excluded, so a file named "ui" is not caught by the directory list.
        for (int i = 0; i < segs.Length - 1; i++)
            if (BaseSkipDirs.Contains(segs[i])) return true;
        if (BaseSkipNames.Contains(file)) return true;
        if (BaseSkipExt.Any(lo.EndsWith)) return true;
        // For example, "changelog.txt" and "debug_notes.txt" are both skipped.
        if (file.EndsWith(".txt") && (file.Contains("log") || file.Contains("debug"))) return true;
        var sk = _manifest?.Base?.Skip;
        if (sk != null && sk.Any(r => r != null && BaseSkipRule(lo, file, r))) return true;
        // abs is assigned only here, and a path that IsSafeExtraPath rejects counts as skipped
        // rather than checked.
        return !IsSafeExtraPath(n, Dir, out abs);
    }

    // Varredura local do pacote. full=CRC32 completo; senao so tamanho.
    async Task<(BaseIndex idx, List<(BaseEntry e, string dest)> bad)> CheckBaseAsync(bool full)
    {
        var p = _manifest!.Base!;
        var sw = Stopwatch.StartNew();
        BaseIndex idx = await LoadBaseIndexAsync(p);
        var extras = new HashSet<string>((_manifest!.Extras ?? new List<ManifestExtra>()).Where(x=>x.Path!=null).Select(x => x.Path!.Replace('\\', '/').ToLowerInvariant()));
        var work = new List<(BaseEntry e, string dest)>();
        foreach (var e in idx.Entries) if (!BaseSkip(e.Name, extras, out var d)) work.Add((e, d));
        // The progress counters are reset here and advanced by the parallel workers below.
        _filesTotal = work.Count; _filesDone = 0;
        // Math.Max keeps the byte total at 1 or more even when every entry is skipped.
        _bytesTotal = Math.Max(1, work.Sum(x => x.e.USize)); _bytesDone = 0; _curFile = "";
        SetState("basecheck");
        var bad = new System.Collections.Concurrent.ConcurrentBag<(BaseEntry e, string dest)>();
        // Full CRC checks read every file, so they run 4 at a time; size-only checks just stat the
        // file and run 8 at a time.
        await Task.Run(() => Parallel.ForEach(work, new ParallelOptions { MaxDegreeOfParallelism = full ? 4 : 8 }, x =>
        {
            // Written by several workers without coordination, so it shows whichever file a worker
            // started most recently.
            _curFile = x.e.Name;
            try
            {
                var fi = new FileInfo(x.dest);
                // A size mismatch marks the entry bad without computing its CRC, and any I/O error
                // also counts as bad.
                if (!fi.Exists || fi.Length != x.e.USize) bad.Add(x);
                else if (full && Crc32OfFile(x.dest) != x.e.Crc) bad.Add(x);
            }
            catch { bad.Add(x); }
            // Bytes are counted for bad entries too, so progress reaches the total whatever the
            // outcome.
            Interlocked.Add(ref _bytesDone, x.e.USize);
            Interlocked.Increment(ref _filesDone);
        }));
        // The bag has no order, and RepairBaseAsync groups entries by adjacent archive offsets.
        var lst = bad.OrderBy(x => x.e.Offset).ToList();
        Log($"Pacote base: {work.Count} arquivos conferidos ({(full ? "CRC32" : "tamanho")}), {lst.Count} faltando/diferentes, {sw.ElapsedMilliseconds} ms");
        foreach (var x in lst.Take(50)) Log("  base pendente: " + x.e.Name);
        return (idx, lst);
    }

    static uint Crc32OfFile(string p)
    {
        // A FileStream buffer size of 1 disables its own buffering, since the loop already reads 1
        // MiB at a time. This is the same CRC-32 that ZIP stores.
        var crc = new Crc32(); using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
        var buf = new byte[1024 * 1024]; int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) crc.Append(buf.AsSpan(0, n));
        return crc.GetCurrentHashAsUInt32();
    }

    // Reparo dos avulsos do pacote: agrupa por proximidade (<=1 MiB de lixo por salto, trechos
    // de ate 64 MiB) e manda 4 trechos ao mesmo tempo.
    async Task RepairBaseAsync(BaseIndex idx, List<(BaseEntry e, string dest)> bad)
    {
        // An entry joins the current run when its offset is at most 1 MiB past the run's last end
        // and the run would still span under 64 MiB. For example, if A ends at 999 and B starts at
        // 1500, B joins A's run and the 500 bytes between them are downloaded as filler.
        var runs = new List<List<(BaseEntry e, string dest)>>();
        foreach (var x in bad.OrderBy(x => x.e.Offset))
        {
            var last = runs.Count > 0 ? runs[^1] : null;
            if (last != null && x.e.Offset - last[^1].e.End <= 1048576 && x.e.End - last[0].e.Offset < 67108864)
                last.Add(x);
            else
                runs.Add(new List<(BaseEntry, string)> { x });
        }
        _filesTotal = bad.Count; _filesDone = 0;
        // The byte total counts whole run spans, including the filler bytes, because those are
        // downloaded too.
        _bytesTotal = Math.Max(1, runs.Sum(g => g[^1].e.End - g[0].e.Offset + 1));
        _bytesDone = 0; _speed = 0; _speedMark = 0; _speedClock.Restart();
        SetState("baserepair");
        Log($"Pacote base: reparando {bad.Count} arquivos em {runs.Count} trechos ({FmtSize(_bytesTotal)})");
        // Reset to 1 in the finally block, even if the parallel loop throws.
        _streams = 4;
        var failed = new System.Collections.Concurrent.ConcurrentBag<string>();
        int seq = 0;
        try
        {
            await Parallel.ForEachAsync(runs, new ParallelOptions { MaxDegreeOfParallelism = _streams }, async (g, ct) =>
            {
                long from = g[0].e.Offset, to = g[^1].e.End;
                // The counter gives each concurrent run its own slice file name.
                string slice = Path.Combine(Dir, $"Launcher.base.{Interlocked.Increment(ref seq):000}.tmp");
                try
                {
                    // The callback also receives negative counts when DownloadRangeToFileAsync
                    // retries, which rolls back the bytes from the failed attempt.
                    await DownloadRangeToFileAsync(idx.Url, from, to, idx.ZipSize, slice, n =>
                    {
                        Interlocked.Add(ref _bytesDone, n);
                        // At most one thread refreshes the speed every 400 ms. The
                        // compare-exchange picks a single winner, and a loser loops again, sees
                        // the new mark and leaves. The speed is total bytes divided by elapsed
                        // time, so it is an average since the start.
                        for (; ; )
                        {
                            double s = _speedClock.Elapsed.TotalMilliseconds;
                            long prev = Interlocked.Read(ref _speedMark);
                            if (s - prev < 400) break;
                            if (Interlocked.CompareExchange(ref _speedMark, (long)s, prev) != prev) continue;
                            _speed = Volatile.Read(ref _bytesDone) * 1000.0 / Math.Max(1, s);
                            break;
                        }
                    });
                    foreach (var x in g)
                    {
                        ct.ThrowIfCancellationRequested();
                        ExtractEntryFromSlice(slice, from, x.e, x.dest);
                        Interlocked.Increment(ref _filesDone);
                    }
                    Log($"Pacote base {from >> 20}-{(to >> 20) + 1} MiB recompostos: {g.Count} arquivos");
                }
                catch (Exception ex)
                {
                    Log($"Pacote base: trecho {from}-{to} falhou: {ex.Message}");
                    foreach (var x in g) failed.Add(x.e.Name ?? "?");
                }
                finally { try { File.Delete(slice); } catch { } }
            });
        }
        finally { _streams = 1; }
        // Raised once, after every run has finished, carrying the failure count.
        if (!failed.IsEmpty) throw new Exception(T("e_base", failed.Count));
        Log($"Pacote base: {bad.Count} arquivos reparados");
    }

    async Task DownloadRangeToFileAsync(string url, long from, long to, long total, string dest, Action<long>? add)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Data goes to dest+".part" and reaches dest only after the full range has arrived.
        var tmp = dest + ".part";
        Exception? last = null;
        for (int attempt = 0; attempt < MaxDownloadAttempts; attempt++)
        {
            long got = 0;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(from, to);
                using var resp = await RangeHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                long length = to - from + 1;
                await using (var net = await resp.Content.ReadAsStreamAsync())
                await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                {
                    var buf = new byte[65536];
                    // Reads exactly to-from+1 bytes, and a stream that ends early counts as a
                    // failed attempt.
                    long left = length;
                    while (left > 0)
                    {
                        int n = await net.ReadAsync(buf, 0, (int)Math.Min(buf.Length, left));
                        if (n <= 0) throw new Exception("conexão interrompida");
                        await fs.WriteAsync(buf, 0, n);
                        left -= n; got += n; add?.Invoke(n);
                    }
                }
                File.Move(tmp, dest, true);
                return; // trecho completo gravado em arquivo temporário; só então troca
            }
            catch (Exception ex)
            {
                // Subtracts the bytes reported during this attempt so the progress total is not
                // counted twice on the retry.
                last = ex; add?.Invoke(-got);
                await Task.Delay(600 * (attempt + 1));
            }
        }
        // After all attempts fail, the partial file is removed and the last error is rethrown.
        try { File.Delete(tmp); } catch { }
        throw last!;
    }

    static void ExtractEntryFromSlice(string slice, long sliceStart, BaseEntry e, string dest)
    {
        using var fs = new FileStream(slice, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        // A slice starts at sliceStart, so an entry at archive offset 1500 in a run starting at
        // 1000 is read from position 500.
        fs.Position = e.Offset - sliceStart;
        Span<byte> lh = stackalloc byte[30];
        fs.ReadExactly(lh);
        if (BinaryPrimitives.ReadUInt32LittleEndian(lh) != 0x04034b50) throw new Exception("cabecalho local invalido");
        // The name and extra lengths are taken from the local header because they can differ from
        // the central directory's values.
        int nLen = BinaryPrimitives.ReadUInt16LittleEndian(lh[26..]);
        int exLen = BinaryPrimitives.ReadUInt16LittleEndian(lh[28..]);
        fs.Position += nLen + exLen;
        long data = fs.Position;
        // Confirms the whole compressed body lies inside the slice before anything is
        // decompressed.
        if (data + e.CSize > fs.Length) throw new Exception("trecho curto");
        using var bounded = new BoundedStream(fs, e.CSize);
        // Method 0 is stored data and method 8 is Deflate; any other method throws, and the caller
        // records the run as failed.
        Stream src = e.Method switch { 0 => bounded, 8 => new DeflateStream(bounded, CompressionMode.Decompress), _ => throw new Exception("metodo de compressao " + e.Method) };
        using (src)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            string tmp = dest + ".part";
            var crc = new Crc32(); long total = 0;
            using (var o = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            {
                var b = new byte[65536]; int n;
                while ((n = src.Read(b, 0, b.Length)) > 0) { o.Write(b, 0, n); crc.Append(b.AsSpan(0, n)); total += n; }
            }
            // Both the size and the CRC must match the directory, otherwise the output is
            // discarded and nothing replaces the existing file.
            if (total != e.USize || crc.GetCurrentHashAsUInt32() != e.Crc)
            {
                try { File.Delete(tmp); } catch { }
                throw new Exception($"CRC/tamanho nao bate ({total}/{e.USize})");
            }
            // Clears attributes such as read-only on the existing file before it is overwritten by
            // the move.
            if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
            File.Move(tmp, dest, true);
        }
    }
}
