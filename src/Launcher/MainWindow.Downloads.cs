/*
 * Downloads game files and the launcher itself over HTTP, extracts archives and hashes files,
 * feeding the shared progress counters _bytesDone and _bytesTotal along the way.
 * DownloadWithRetryAsync wraps DownloadOnceAsync in WithRetryAsync, switching between the given
 * URL and its mirror and taking back the bytes a failed attempt had counted. DownloadOnceAsync
 * writes into a ".part" file, detects stalled connections, throttles to the configured speed
 * limit, and moves the file into place only after its MD5 matches. SelfUpdateAndRestart downloads
 * a new launcher, checks its SHA-256, and leaves the file swap to a batch script that waits for
 * this process to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace BravoFen;

public partial class MainWindow : Window
{
    // Download com tentativas: trava marca a CDN lenta; tentativa par (ou CDN lenta) vai pelo espelho
    Task DownloadWithRetryAsync(string url, string finalPath, string md5, bool resume = false)
    {
        // Captured by the closure, so it lives across attempts; it is reset to zero only after a
        // failed attempt has been subtracted.
        long mine = 0;      // bytes desta tentativa ja somados em _bytesDone
        int tries = 0;
        return WithRetryAsync(async () =>
        {
            try
            {
                // tries is only incremented while _cdnSlow is false, because || short-circuits.
                // Trace: attempt 1 gives tries=1 (odd) and uses the direct url, and attempt 2
                // gives tries=2 and uses the mirror. Once the CDN is marked slow, every attempt
                // uses the mirror.
                await DownloadOnceAsync(_cdnSlow || (++tries & 1) == 0 ? ViaMirror(url) : url, finalPath, md5, resume,
                    n => { Interlocked.Add(ref _bytesDone, n); mine += n; });
            }
            catch (Exception ex)
            {
                // mine also includes the resumed start bytes passed to add, so the next attempt
                // can count them again without double counting.
                Interlocked.Add(ref _bytesDone, -mine); mine = 0;     // tentativa falhou: devolve os bytes
                if (ex is CdnStallException) MarkCdnSlow(ex.Message);
                throw;
            }
        }, "Download " + Path.GetFileName(finalPath));
    }

    async Task DownloadOnceAsync(string url, string finalPath, string md5, bool resume, Action<long> add)
    {
        var tmp = finalPath + ".part";
        // Resumes only when asked to and a ".part" file exists. Its current length becomes the
        // first byte to request.
        var start = resume && File.Exists(tmp) ? new FileInfo(tmp).Length : 0L;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (start > 0) req.Headers.Range = new RangeHeaderValue(start, null);
        // This 10 s limit covers only the wait for headers. The same source is re-armed later by
        // CancelAfter for each read.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)); // resposta demorada demais
        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        }
        catch (OperationCanceledException) { throw new CdnStallException("sem resposta em 10 s"); }
        using (resp)
        {
            resp.EnsureSuccessStatusCode();
            // A 200 reply to a Range request carries the whole file, so start drops to 0.
            // FileMode.Create below then truncates the old part.
            if (start > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                start = 0;                                  // servidor ignorou o Range
            // Counts bytes already on disk toward progress, so a resumed file does not start again
            // at zero.
            add(start);
            await using var input = await resp.Content.ReadAsStreamAsync();
            await using var output = new FileStream(tmp, start > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 65536, true);
            var buf = new byte[65536];
            var clock = Stopwatch.StartNew();
            long sinceClock = 0;
            var stall = Stopwatch.StartNew();        // trava = CONEXAO parada (sem chegar byte); um arquivo que
            long stallBytes = 0;                     // baixa devagar MAS chegando dado nao e trava
            while (true)
            {
                // Re-armed before every read, so the token only fires when a single read waits 20
                // s with no data.
                cts.CancelAfter(TimeSpan.FromSeconds(20)); // zero byte por 20 s: espelho travou: recomeca no proximo
                int n;
                try { n = await input.ReadAsync(buf, cts.Token); }
                catch (OperationCanceledException) { throw new CdnStallException("parado por 20 s"); }
                if (n <= 0) break;
                await output.WriteAsync(buf.AsMemory(0, n));
                add(n);
                var wasPaused = _pauseGate != null;
                // The deadline is switched off while paused and set again at the top of the next
                // iteration.
                if (wasPaused) cts.CancelAfter(Timeout.InfiniteTimeSpan); // pausado nao conta no prazo de 20 s
                await WaitIfPaused();
                stallBytes += n;
                // Per-stream budget in bytes per second. Example: SpeedLimitMb 2 with 4 streams
                // gives 2*1048576/4 = 524288. A value of 0 means no limit.
                var limit = _cfg.SpeedLimitMb * 1024L * 1024L / Math.Max(1, _streams);
                // Below 16 KiB/s a throttled stream can lawfully deliver under 64 KiB in 20 s, so
                // stall checking is skipped there.
                if (wasPaused || (limit > 0 && limit < 16 * 1024)) { stall.Restart(); stallBytes = 0; } // pausado/limite fino: nao e trava da CDN
                else if (stall.ElapsedMilliseconds >= 20000) // limite de 20 s: chegando dado e so lentidao, nao trava
                {
                    // Example: 40 KiB received in the window throws "40 KB em 20 s" and the
                    // attempt is retried.
                    if (stallBytes < 64 * 1024)
                        throw new CdnStallException($"{stallBytes / 1024} KB em 20 s");
                    stall.Restart(); stallBytes = 0;
                }
                if (limit > 0)  // limite de banda: pausa curta por buffer
                {
                    sinceClock += n;
                    // Milliseconds this many bytes should take. Example: 1048576 bytes at 524288
                    // B/s is 2000 ms, so if 1500 ms have passed the loop sleeps 500 ms.
                    var expected = sinceClock * 1000.0 / limit;
                    if (expected > clock.ElapsedMilliseconds)
                        await Task.Delay((int)(expected - clock.ElapsedMilliseconds));
                    // The window restarts every 2 s, so a slow stretch does not earn credit for a
                    // later burst.
                    if (clock.ElapsedMilliseconds > 2000) { clock.Restart(); sinceClock = 0; }
                }
            }
        }
        // Runs after the using block has closed both streams, so the ".part" file is complete and
        // unlocked.
        var got = await Task.Run(() => Md5OfFile(tmp));
        if (!string.Equals(got, md5, StringComparison.OrdinalIgnoreCase))
        {
            // A mismatched part is deleted so a later resume cannot build on corrupt bytes.
            try { File.Delete(tmp); } catch { }
            throw new DownloadRetryException($"Hash diferente em {Path.GetFileName(finalPath)}");
        }
        // File.Move without overwrite fails if the target exists, so the old file is removed
        // first.
        if (File.Exists(finalPath)) File.Delete(finalPath);
        File.Move(tmp, finalPath);
    }

    private void ExtractWithProgress(string zip, string dest)
    {
        using var arc = ZipFile.OpenRead(zip);
        // The total is the sum of uncompressed sizes. It stays at least 1 for an empty archive.
        _bytesTotal = Math.Max(1, arc.Entries.Sum(e => e.Length));
        _bytesDone = 0; _speed = 0; _speedMark = 0;
        _speedClock.Restart();
        SetState("extracting");
        // The trailing separator stops a sibling such as "game2" from passing the prefix test for
        // "game".
        var root = Path.GetFullPath(dest).TrimEnd('\\') + "\\";
        foreach (var e in arc.Entries)
        {
            var full = Path.GetFullPath(Path.Combine(dest, e.FullName));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue; // nunca sai do jogo
            // An entry with an empty Name is a directory entry.
            if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(full); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            _curFile = e.FullName;
            e.ExtractToFile(full, true);
            // Progress advances one whole entry at a time, in uncompressed bytes.
            Interlocked.Add(ref _bytesDone, e.Length);
        }
    }

    /// <summary>
    /// Reads in 1 MiB blocks and adds each block to _bytesDone. The caller owns _bytesTotal.
    /// Returns uppercase hex.
    /// </summary>
    private string Md5WithProgress(string p)
    {
        using var md5 = MD5.Create();
        using var fs = File.OpenRead(p);
        var buf = new byte[1 << 20];
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            md5.TransformBlock(buf, 0, n, null, 0);
            Interlocked.Add(ref _bytesDone, n);
        }
        md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(md5.Hash!);
    }

    /// <summary>
    /// Uppercase hex. Callers compare with OrdinalIgnoreCase, so the case of the expected hash does
    /// not matter.
    /// </summary>
    static string Md5OfFile(string p)
    {
        using var md5 = MD5.Create();
        using var fs = File.OpenRead(p);
        return Convert.ToHexString(md5.ComputeHash(fs));
    }

    static string Sha256OfFile(string p)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(p);
        return Convert.ToHexString(sha.ComputeHash(fs));
    }

    async Task SelfUpdateAndRestart(string selfPath, string sha)
    {
        var dir = Path.GetDirectoryName(selfPath)!;
        var newPath = selfPath + ".new";
        var bak = selfPath + ".bak";
        var bat = Path.Combine(dir, "_launcher_update.bat");

        // The current exe size is only a first estimate. If it cannot be read, the total falls
        // back to 1.
        long sz = 0; try { sz = new FileInfo(selfPath).Length; } catch { }
        _bytesTotal = Math.Max(1, sz); _bytesDone = 0; _speed = 0; _speedMark = 0;
        _speedClock.Restart();
        _curFile = "Launcher.exe";
        int selfTry = 0;
        await WithRetryAsync(async () =>
        {
            Interlocked.Exchange(ref _bytesDone, 0); // tentativa anterior falhou: recomeca a contagem
            var url = LauncherSelfUrl + "?h=" + sha;   // h muda a URL: CDN nao serve o .new antigo
            if (_cdnSlow || (++selfTry & 1) == 0) url = ViaMirror(url); // espelho so na tentativa par
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // With a Content-Encoding, the header length describes the encoded body, not
            // necessarily the bytes read here.
            if (resp.Content.Headers.ContentEncoding.Count == 0 && resp.Content.Headers.ContentLength > 0)
            {
                _bytesTotal = resp.Content.Headers.ContentLength!.Value;
            }
            await using var input = await resp.Content.ReadAsStreamAsync();
            await using var output = File.Create(newPath);
            var buf = new byte[65536];
            int n;
            while ((n = await input.ReadAsync(buf)) > 0)
            {
                await output.WriteAsync(buf.AsMemory(0, n));
                var d = Interlocked.Add(ref _bytesDone, n);
                // Keeps the total just above the count, so the bar stays below 100% until the end.
                // Example: d=1000000 gives 1010001.
                if (d >= _bytesTotal) _bytesTotal = d + d / 100 + 1;
            }
        }, "Self-update");

        // After success the real byte count becomes the total, so the bar shows full.
        _bytesTotal = Math.Max(1, Interlocked.Read(ref _bytesDone));
        Dispatcher.Invoke(() => { PaintProgress(); UTitle.Text = T("selfcheck"); });
        var got = await Task.Run(() => Sha256OfFile(newPath));
        // On a mismatch, .new is deleted and the exception ends the update before any script is
        // written.
        if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(newPath);
            throw new Exception("SHA256 do launcher nao bate");
        }
        Dispatcher.Invoke(() =>
        {
            _uiTimer.Stop();
            UTitle.Text = T("selfrestart");
            UPct.Text = "100%"; Bar(100); USpd.Text = ""; UEta.Text = "";
        });
        // Holds the 100% state on screen for 700 ms before the process exits.
        await Task.Delay(700);
        var pid = Environment.ProcessId;
        var args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(a => "\"" + a + "\""));
        // The script polls tasklist once per second until this PID is gone. It then moves the
        // running exe to .bak, moves .new into its place, and starts it with the same quoted
        // arguments. Finally it deletes .bak and then itself.
        var script =
            "@echo off\n" +
            "chcp 65001 >nul\n" + // o .bat sai em UTF-8: o cmd le as linhas seguintes nessa pagina
            ":wait\n" +
            $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\n" +
            "if not errorlevel 1 (timeout /t 1 /nobreak >nul & goto wait)\n" +
            $"if exist \"{bak}\" del /q \"{bak}\"\n" +
            $"if exist \"{selfPath}\" move /y \"{selfPath}\" \"{bak}\" >nul\n" +
            $"move /y \"{newPath}\" \"{selfPath}\" >nul\n" +
            $"start \"\" \"{selfPath}\" {args}\n" +
            $"del \"{bak}\" 2>nul\n" +
            "del \"%~f0\"\n";
        // File.WriteAllText writes UTF-8 without a BOM, which matches the chcp 65001 line.
        File.WriteAllText(bat, script);
        Process.Start(new ProcessStartInfo
        {
            FileName = bat, WorkingDirectory = dir,
            UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true
        });
        Log("Self-update baixado; reiniciando");
        // Shutting down ends the process the script is waiting for, which lets the swap proceed.
        Application.Current.Shutdown();
    }

}
