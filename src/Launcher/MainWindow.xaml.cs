/*
 * Drives a game launcher window from start to launch. RunFlowAsync fetches the manifest and may
 * self-update the launcher. It then installs the client, or checks local files against the
 * manifest and downloads the missing ones, before offering to open the game. Parallel download
 * workers share the byte counters, the speed clock and the pause gate with the UI thread. A
 * per-file index of size, write time and MD5 means unchanged files are not hashed again. Modal
 * prompts, toasts and auto-open timers run on the dispatcher.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace BravoFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Formats remaining seconds for display: 3725 gives "1h 2min", 125 gives "2min 5s", and 12.3
    /// rounds up to "13 s".
    /// </summary>
    private static string FmtEta(double s)
    {
        if (s >= 3600) return $"{(int)(s / 3600)}h {(int)((s % 3600) / 60)}min";
        if (s >= 60) return $"{(int)(s / 60)}min {(int)(s % 60)}s";
        return $"{Math.Ceiling(s)} s";
    }
    private void Pause_Click(object s, RoutedEventArgs e)
    {
        // A null gate means running and a non-null gate means paused, so each click toggles
        // between the two states.
        if (_pauseGate == null)
        {
            // nova porta, nunca reaproveita uma ja liberada
            _pauseGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            PauseIcon.Data = Geometry.Parse("M0,0 L9,5 L0,10 Z");   // botao vira play
        }
        else
        {
            // The field is cleared before the gate is released, so a worker that wakes up and
            // checks again sees null and keeps going.
            var g = _pauseGate;
            _pauseGate = null;
            g.TrySetResult(true);
            PauseIcon.Data = Geometry.Parse("M0,0 H3 V10 H0 Z M6,0 H9 V10 H6 Z");   // pausa
        }
        // Repaints right away so the progress area shows the new paused or running state.
        PaintProgress();
    }
    // chama no loop de cada worker; retorna na hora se nao pausado
    private async Task WaitIfPaused()
    {
        // Every worker awaits the same gate, so one TrySetResult resumes them all.
        var gate = _pauseGate;          // snapshot: o Pause pode trocar no meio
        if (gate == null) return;
        _speedClock.Stop();             // parado nao conta na velocidade
        await gate.Task;
        // Restarting the clock and setting the mark to the current byte total means speed after
        // resuming is measured from this point.
        _speedClock.Restart();
        _speedMark = Interlocked.Read(ref _bytesDone);
    }

    // ===================================================================================
    //   Fluxo principal
    // ===================================================================================

    private async Task RunFlowAsync(bool forceVerify)
    {
        // Runs top to bottom: manifest, maintenance check, launcher self-update, install state,
        // fast path to ready, running-game check, then the full file check.
        Log($"==================== Launcher {LauncherBuild} ====================");
        SetState("connecting");

        try
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // A manifest failure leaves the window offline; Play_Click in that state starts
                // this flow again.
                _manifest = await FetchManifestAsync();
                Log($"Manifest v{_manifest.Version} ({sw.ElapsedMilliseconds} ms, aberto ha " +
                    $"{(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:0} ms)");
            }
            catch (Exception ex)
            {
                Log("Manifest FAILED: " + ex.Message);
                SetState("offline");
                return;
            }

            // While in maintenance mode nothing is checked or downloaded.
            if (_manifest.Maintenance)
            {
                SetState("maint", _manifest.MaintenanceMessage);
                return;
            }

            // 1) Atualiza o proprio launcher primeiro (se mudou, baixa e troca e reinicia).
            //    Dev (--dev) nao se atualiza.
            if (!string.IsNullOrEmpty(_manifest.LauncherHash) &&
                !Environment.GetCommandLineArgs().Contains("--dev"))
            {
                string self = Environment.ProcessPath!;
                // The hash comes from SelfHashAsync, so an unchanged executable is not hashed
                // again on every start.
                if (!string.Equals(await SelfHashAsync(self), _manifest.LauncherHash, StringComparison.OrdinalIgnoreCase))
                {
                    SetState("self");
                    try
                    {
                        // On success the process restarts, so the rest of the flow is skipped; on
                        // failure the current build carries on.
                        await SelfUpdateAndRestart(self, _manifest.LauncherHash!);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log("Self-update FAILED: " + ex.Message + ". Seguindo com a versao atual.");
                    }
                }
            }

            if (!IsInstalled())
            {
                // IsPartialInstall and IsInstalled differ only in whether _cliente.zip is present,
                // so they can never both be true.
                if (IsPartialInstall())
                {
                    // baixou o _cliente.zip mas fechou antes de extrair/baixar os bins
                    Log("Instalacao incompleta detectada (_cliente.zip na pasta): concluindo");
                    await InstallAsync();
                    return;
                }
                SetState("install");
                // --install: faz sozinho. Usuario: tela de instalar.
                if (Environment.GetCommandLineArgs().Contains("--install"))
                    await InstallAsync();
                return;
            }

            // Fast path: same version and no base hash to confirm, or the base hash already
            // recorded as checked in _cfg.BaseChecked, goes straight to ready without touching
            // files.
            if (!forceVerify && ReadLocalVersion() == _manifest.Version)
            {
                if (_manifest.Base?.Hash == null
                    || string.Equals(_cfg.BaseChecked, _manifest.Base.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    await ReadyAsync(false);
                    return;
                }
            }

            // Reached only when the base still needs checking; if the game is open, that check is
            // skipped rather than asking the user to close it.
            if (!forceVerify && ReadLocalVersion() == _manifest.Version && RunningGame() != null)
            {
                await ReadyAsync(false);
                return;
            }

            // Files cannot be checked or replaced while a copy of the game from this folder is
            // running.
            if (RunningGame() != null)
            {
                SetState("running");
                AskCloseGame();
                return;
            }

            // conferencia dos arquivos (md5 por diferenca contra o indice)
            _forceVerify = forceVerify;
            // Only runs after UpdateFilesAsync finishes without throwing, so a failed check or
            // download never reports ready.
            await UpdateFilesAsync();
            await ReadyAsync(true);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Anything else ends offline with the message shown; OperationCanceledException is
            // swallowed because its sender already set the state.
            Log("FATAL: " + ex.GetType().Name + ": " + ex.Message);
            SetState("offline");
            ShowError(ex.Message);
        }
    }

    private async Task<string> SelfHashAsync(string self)
    {
        var fi = new FileInfo(self);
        // Cache key built from size and UTC write ticks, for example "5242880|638000000000000000";
        // a replaced executable changes at least one of them.
        string stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        if (_cfg.SelfStamp == stamp && !string.IsNullOrEmpty(_cfg.SelfHash))
            return _cfg.SelfHash;
        string h = await Task.Run(() => Sha256OfFile(self));
        // The new stamp and hash are saved right away so the next start can reuse them.
        _cfg.SelfStamp = stamp; _cfg.SelfHash = h; _cfg.Save();
        return h;
    }

    // _cliente.zip ainda na pasta junto do cliente: download ou extracao interrompidos.
    private bool IsPartialInstall() =>
        File.Exists(Path.Combine(Dir, "_cliente.zip"))
        && (File.Exists(Path.Combine(Dir, "Game.exe"))
            || File.Exists(Path.Combine(Dir, "GameGM.exe"))
            || Directory.Exists(Path.Combine(Dir, "char")));

    // Tem o cliente (sem o _cliente.zip da instalacao interrompida).
    private bool IsInstalled() =>
        !File.Exists(Path.Combine(Dir, "_cliente.zip"))
        && (File.Exists(Path.Combine(Dir, "Game.exe"))
            || File.Exists(Path.Combine(Dir, "GameGM.exe"))
            || Directory.Exists(Path.Combine(Dir, "char")));

    /// <summary>
    /// The updated flag only picks the countdown length: 1 second after files were changed, 3
    /// seconds otherwise.
    /// </summary>
    private async Task ReadyAsync(bool updated)
    {
        SetState("ready");

        // veio por um link do site: abre direto
        if (_requestedExe != null && _cfg.AutoOpen)
        {
            // Launched from a site link: the wait gives time to read the ready state before the
            // game opens.
            await Task.Delay(600);      // da pra ler que esta pronto
            LaunchGameAndExit();
            return;
        }
        // abre sozinho depois de alguns segundos (pode ser desligado)
        if (_cfg.AutoOpen)
            StartAutoOpen(updated ? 1 : 3);
    }

    /// <summary>
    /// Countdown example with seconds=3: shows 3, then 2 on the first tick, 1 on the second, and
    /// launches on the third tick.
    /// </summary>
    private void StartAutoOpen(int seconds)
    {
        // Stops any earlier countdown so two timers never run together.
        CancelAutoOpen();
        _autoLeft = seconds;
        Title2(T("autoin", _autoLeft));
        _autoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _autoTimer.Tick += (_, _) =>
        {
            // The countdown stops if the state moves away from ready, for example when the user
            // starts a verify or a modal flow.
            if (_state != "ready") { CancelAutoOpen(); return; }
            if (--_autoLeft > 0) { Title2(T("autoin", _autoLeft)); return; }
            CancelAutoOpen();
            LaunchGameAndExit();
        };
        _autoTimer.Start();
    }

    private void CancelAutoOpen()
    {
        // Null means no countdown is running, which makes repeated calls harmless.
        if (_autoTimer == null) return;
        _autoTimer.Stop();
        _autoTimer = null;
        if (_state == "ready") SetState("ready");   // troca titulo/cancelar
    }

    // ===================================================================================
    //   Conferencia e atualizacao dos arquivos
    // ===================================================================================
    private async Task UpdateFilesAsync()
    {
        // Bins always go into Data under the install folder; extras use their own relative paths
        // under Dir.
        string dataDir = Path.Combine(Dir, "Data");
        Directory.CreateDirectory(dataDir);

        SetState("checking");

        var files = _manifest!.Files ?? new();
        var extras = _manifest!.Extras ?? new();

        // 1) conferencia: so hasheia o que mudou desde a ultima vez (indice tam|tick|md5).
        _bytesTotal = files.Sum(f => f.Size) + extras.Sum(e => e.Size);
        _bytesDone = 0;

        var pendBins = new List<ManifestFile>();
        var pendEx   = new List<ManifestExtra>();
        // Captured before _forceVerify is reset below, so the base check later still knows this
        // was a forced run.
        bool full = _forceVerify;
        // A forced verify starts with an empty index, so every file gets its MD5 recalculated.
        var index = _forceVerify ? new Dictionary<string, string>() : LoadIndex();
        var swCheck = Stopwatch.StartNew(); int hashed = 0;

        // Hashing runs on a single background thread, so the closure's plain counter and
        // dictionary writes are not shared with other threads.
        await Task.Run(() =>
        {
            // bate com o indice (tam|tick|md5) ou, se o arquivo mudou, recalcula o md5
            bool Matches(string key, string path, string md5)
            {
                FileInfo fi;
                try { fi = new FileInfo(path); if (!fi.Exists) return false; } catch { return false; }
                // An index entry counts only if size, write ticks and lowercase MD5 all match what
                // is on disk now.
                if (index.TryGetValue(key, out var known)
                    && known == $"{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|{md5.ToLowerInvariant()}")
                    return true;
                string? hash = null;
                try { hash = Md5OfFile(path); } catch { }
                hashed++;
                if (hash == null || !string.Equals(hash, md5, StringComparison.OrdinalIgnoreCase)) return false;
                // A file that matches after hashing is written back to the index, so the next run
                // can skip hashing it.
                IndexPut(index, key, path, md5);
                return true;
            }

            foreach (var f in files)
                if (!Matches("Data/" + f.Name, Path.Combine(dataDir, f.Name), f.Hash))
                    pendBins.Add(f);
            foreach (var e in extras)
            {
                // Extras whose path is rejected are neither checked nor downloaded.
                if (!IsSafeExtraPath(e.Path, Dir, out string p)) continue; // path invalido: pula
                if (!Matches(e.Path, p, e.Hash))
                    pendEx.Add(e);
            }
        });
        _forceVerify = false;
        Log($"Conferencia: {pendBins.Count} bins, {pendEx.Count} extras pendentes ({hashed} MD5 calculados, {swCheck.ElapsedMilliseconds} ms)");

        // 2) baixa so o que falta/esta errado
        if (pendBins.Count + pendEx.Count > 0)
        {
            // o jogo pode ter sido aberto durante a conferencia
            if (RunningGame() is not null)
            {
                // When called from RunFlowAsync this exception is swallowed by its
                // OperationCanceledException catch; from InstallAsync it lands in the general
                // catch and is shown as an error.
                SetState("running");
                AskCloseGame();
                throw new OperationCanceledException("jogo aberto");
            }

            // Counters are reset so progress and speed cover only the pending downloads, not the
            // files already checked.
            _bytesTotal = pendBins.Sum(f => f.Size) + pendEx.Sum(e => e.Size);
            _bytesDone = 0;
            _speed = 0; _speedMark = 0; _speedClock.Restart();
            SetState("update");
            _streams = 6;    // 6 bins em paralelo

            // Every worker writes _curFile, so it shows whichever file started most recently.
            await Parallel.ForEachAsync(pendBins, new ParallelOptions { MaxDegreeOfParallelism = _streams }, async (f, _) =>
            {
                _curFile = f.Name; string dest = Path.Combine(dataDir, f.Name);
                await DownloadWithRetryAsync(ToUrl(f.Url), dest, f.Hash);
            });
            _streams = 1;

            foreach (var e in pendEx)
            {
                if (!IsSafeExtraPath(e.Path, Dir, out string dest)) continue;
                _curFile = e.Path;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Each path segment is escaped on its own so the slashes stay, for example "a
                // b/c.dat" becomes "a%20b/c.dat".
                string rel = string.Join('/', e.Path.Split('/').Select(part => Uri.EscapeDataString(part)));
                await DownloadWithRetryAsync(ExtrasBaseUrl + rel + "?h=" + e.Hash, dest, e.Hash);
            }

            // Downloaded files are added to the index after all downloads finish, using their new
            // size and write time.
            foreach (var f in pendBins)
                IndexPut(index, "Data/" + f.Name, Path.Combine(dataDir, f.Name), f.Hash);
            foreach (var e in pendEx)
                if (IsSafeExtraPath(e.Path, Dir, out string p))
                    IndexPut(index, e.Path, p, e.Hash);
        }
        // Saved even when nothing was downloaded, so hashes computed during this check are kept.
        SaveIndex(index);
        await VerifyAndRepairBaseAsync(full);
        // The local version is written last, so any failure above leaves the old version and the
        // next start checks again.
        WriteLocalVersion(_manifest!.Version ?? "0");
        Log("Versao local = " + _manifest.Version);
    }

    // ===================================================================================
    //   Indice de verificacao: path -> size|tick|md5 (evita re-hashear 2 GB a cada abertura)
    // ===================================================================================
    private static Dictionary<string, string> LoadIndex()
    {
        // Keys are case-insensitive to match Windows paths; each line is "key<TAB>size|tick|md5".
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string p = Path.Combine(Dir, IndexFile);
            if (File.Exists(p))
                foreach (var line in File.ReadLines(p))
                {
                    int t = line.IndexOf('\t');
                    // Lines with no tab, or a tab as the first character, are skipped.
                    if (t > 0) d[line[..t]] = line[(t + 1)..];
                }
        }
        catch { d.Clear(); }
        return d;
    }

    private static void SaveIndex(Dictionary<string, string> d)
    {
        try
        {
            string p = Path.Combine(Dir, IndexFile);
            // Writing to a temporary file and then moving it over the old one means an interrupted
            // write leaves the previous index in place.
            File.WriteAllLines(p + ".tmp", d.Select(kv => kv.Key + "\t" + kv.Value));
            File.Move(p + ".tmp", p, true);
        }
        catch (Exception e) { Log("Indice nao gravado: " + e.Message); }
    }

    private static void IndexPut(Dictionary<string, string> d, string key, string path, string md5)
    {
        try
        {
            var fi = new FileInfo(path);
            // Stores the current size and write ticks together with the given MD5; a missing file
            // adds no entry.
            if (fi.Exists) d[key] = $"{fi.Length}|{fi.LastWriteTimeUtc.Ticks}|{md5.ToLowerInvariant()}";
        }
        catch { }
    }

    // ===================================================================================
    //   Instalacao (primeiro uso)
    // ===================================================================================
    private void AskInstall()
    {
        // Without a base package in the manifest there is nothing to install, so only an OK notice
        // is shown.
        if (_manifest?.Base == null) { Ask(T("m_inst_t"), T("m_nobase"), null, null, null, T("ok"), null); return; }
        // Space needed counts the base twice, for the zip plus its extracted content, plus all
        // bins. Example: base 3 GB and bins 1 GB need 7 GB free, while the dialog shows 4 GB.
        long need = _manifest.Base.Size * 2 + (_manifest.Files?.Sum(f => f.Size) ?? 0);
        string free = "";
        // If free space cannot be read, the free-space text is simply left empty.
        try { free = T("free", FmtSize(new DriveInfo(Path.GetPathRoot(Dir)!).AvailableFreeSpace)); } catch { }
        Ask(T("m_inst_t"), T("m_inst_d", FmtSize(_manifest.Base.Size + (_manifest.Files?.Sum(f => f.Size) ?? 0))),
            Dir.TrimEnd('\\') + "    " + free,
            T("m_inst_b1"), ChangeInstallFolder,
            T("m_inst_b2"), async () =>
            {
                // A failed drive query is ignored and the install goes ahead; only a successful
                // reading below the need blocks it.
                try { if (new DriveInfo(Path.GetPathRoot(Dir)!).AvailableFreeSpace < need) { Ask(T("m_inst_t"), T("m_nospace", FmtSize(need)), null, null, null, T("ok"), null); return; } } catch { }
                await InstallAsync();
            }, boxGold: true);
    }
    private void ChangeInstallFolder()
    {
        var dlg = new OpenFolderDialog { Title = T("m_inst_t") };
        // Cancelling the folder picker goes back to the install prompt.
        if (dlg.ShowDialog(this) != true) { AskInstall(); return; }
        string dest = Path.Combine(dlg.FolderName, "RenreLin");
        try
        {
            Directory.CreateDirectory(dest);
            string copy = Path.Combine(dest, "Launcher.exe");
            // The running launcher copies itself into a fixed subfolder of the chosen folder. The
            // copy starts with --install, which RunFlowAsync treats as an install without the
            // prompt, and then this instance exits.
            File.Copy(Environment.ProcessPath!, copy, true);
            Process.Start(new ProcessStartInfo(copy, "--install") { WorkingDirectory = dest, UseShellExecute = false });
            Application.Current.Shutdown();
        }
        catch (Exception e) { ShowError(e.Message); }
    }

    private async Task InstallAsync()
    {
        var b = _manifest!.Base!;
        string zip = Path.Combine(Dir, "_cliente.zip");
        try
        {
            _bytesTotal = b.Size; _bytesDone = 0; _speed = 0; _speedMark = 0;
            _speedClock.Restart();
            _curFile = Path.GetFileName(b.Url ?? "cliente.zip");
            SetState("installing");

            // Absolute https URLs are used as they are; anything else is relative to BaseUrl.
            string url = b.Url!.StartsWith("https://") ? b.Url : BaseUrl + b.Url;

            // Zip ficou de uma instalacao anterior. Bate o MD5: se bate, pula direto pra extracao;
            // so baixa de novo se nao bate (zip danificado ou antigo).
            bool resumeOk = false;
            // A zip left in the folder is hashed with progress shown, so a complete earlier
            // download skips straight to extraction.
            if (File.Exists(zip))
            {
                _bytesTotal = new FileInfo(zip).Length; _bytesDone = 0; _speed = 0; _speedMark = 0;
                _speedClock.Restart();
                _curFile = T("checking");
                SetState("extracting");
                resumeOk = await Task.Run(() =>
                    string.Equals(Md5WithProgress(zip), b.Hash, StringComparison.OrdinalIgnoreCase));
                Log(resumeOk ? "_cliente.zip ja baixado e integro: so extrair"
                            : "_cliente.zip na pasta nao confere: baixando de novo");
                if (!resumeOk)
                {
                    try { File.Delete(zip); } catch { }
                    _bytesTotal = b.Size; _bytesDone = 0;           // a conferencia somou o zip velho
                    SetState("installing");                      // volta pra barra de download
                }
            }

            // Downloads with resume on, so a .part file left by an interrupted attempt is
            // continued where possible.
            if (!resumeOk) await DownloadWithRetryAsync(url + "?h=" + b.Hash, zip, b.Hash, resume: true);

            await Task.Run(() => ExtractWithProgress(zip, Dir));
            // The zip is deleted only after extraction, so an interruption before this point
            // leaves it for IsPartialInstall to find.
            File.Delete(zip);
            Log("Pacote base instalado");

            // traz os bins e extras
            await UpdateFilesAsync();

            await ReadyAsync(true);
        }
        catch (Exception ex)
        {
            Log("Instalacao FAILED: " + ex.Message);
            // On failure the window goes back to the install screen, and the zip, if present, can
            // be reused next time.
            SetState("install");
            ShowError(ex.Message);
        }
    }

    // ===================================================================================
    //   Jogo: abrir / fechar primeiro
    // ===================================================================================
    private static List<Process> RunningGames()
    {
        // Unlike RunningGame, this collects every matching process, so all copies can be counted
        // and closed.
        var gamesInstDir = new List<Process>();
        foreach (var name in new[] { "Game", "GameGM" })
            foreach (var p in Process.GetProcessesByName(name))
            {
                var path = ProcessImagePath(p);
                // A process counts only if its image lies directly in Dir, compared
                // case-insensitively and without trailing backslashes; copies from other folders
                // are ignored.
                if (path != null && Path.GetDirectoryName(path)!.TrimEnd('\\')
                       .Equals(Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    gamesInstDir.Add(p);
            }
        return gamesInstDir;
    }

    /// <summary>
    /// Returns the first matching process from this install folder, or null if none is running.
    /// </summary>
    private static Process? RunningGame()
    {
        foreach (var name in new[] { "Game", "GameGM" })
            foreach (var p in Process.GetProcessesByName(name))
            {
                var path = ProcessImagePath(p);
                if (path != null && Path.GetDirectoryName(path)!.TrimEnd('\\')
                        .Equals(Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return p;
            }
        return null;
    }

    private static string? ProcessImagePath(Process p)
    {
        // MainModule is tried first; any exception falls through to the limited query below.
        try { var m = p.MainModule?.FileName; if (!string.IsNullOrEmpty(m)) return m; } catch { }
        // jogo de outro usuario / elevado: query limitada, sem PROCESS_VM_READ
        var h = OpenProcess(0x1000, false, p.Id);                   // PROCESS_QUERY_LIMITED_INFORMATION
        if (h == IntPtr.Zero) return null;
        try
        {
            // len goes in as the buffer capacity of 1024 and comes back as the number of
            // characters written.
            var sb = new System.Text.StringBuilder(1024);
            uint len = (uint)sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref len) ? sb.ToString(0, (int)len) : null;
        }
        finally { CloseHandle(h); }
    }

    private void AskCloseGame()
    {
        var p = RunningGame();
        // If the game has already closed, the flow simply starts again.
        if (p == null) { _ = RunFlowAsync(false); return; }

        var instances = RunningGames();
        string inst = instances.Count > 1
            ? $"{instances.Count}x {p.ProcessName}.exe"
            : p.ProcessName + ".exe · PID " + p.Id;
        // Adds uptime, for example "Game.exe · PID 1234 · 2h 05min"; an unreadable StartTime
        // leaves it out.
        try { var up = DateTime.Now - p.StartTime; inst += $" · {(int)up.TotalHours}h {up:mm}min"; } catch { }
        Ask("⚠ " + T("m_run_t"), T("m_run_d"),
            inst,
            T("m_run_b1"), () => _ = RunFlowAsync(false),
            T("m_run_b2"), async () =>
            {
                foreach (var proc in RunningGames())
                    try { proc.Kill(); proc.WaitForExit(5000); Log($"Jogo fechado pelo launcher (PID {proc.Id})"); } catch { }
                // A short pause before the flow restarts and checks again for running copies.
                await Task.Delay(500);
                await RunFlowAsync(false);
            }, danger: true);
    }

    // se o usuario fechar o jogo com o launcher aberto: volta pra tela de pronto
    private void WatchRunningGame()
    {
        // Only runs while in the running state; it stops its own timer otherwise.
        if (_state != "running") { _runWatch.Stop(); return; }
        if (RunningGame() is null)
        {
            _runWatch.Stop();
            SetState("ready");
            // Auto-open starts again only if the launcher was opened less than 30 seconds ago.
            if (_cfg.AutoOpen && (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds < 30)
                StartAutoOpen(3);
        }
    }

    // ===================================================================================
    //   UI / modal / janela
    // ===================================================================================
    private void Play_Click(object s, MouseButtonEventArgs e)
    {
        // PlayBtn.Tag holds whether the button is enabled; a disabled click can only show a busy
        // notice or offer to close the game.
        if (!((PlayBtn.Tag as bool?) == true))
        {
            if (Busy) { ShowToast(T("t_busy")); return; }
            if (_state == "running") AskCloseGame();
            return;
        }
        switch (_state)
        {
            case "ready": LaunchGameAndExit(); break;
            case "install": AskInstall(); break;
            case "offline": _ = RunFlowAsync(false); break;
        }
    }

    // exe a abrir: pedido do site > ultimo usado > Game.exe > GameGM.exe. Nunca por glob.
    private string? PickExe()
    {
        // Candidates are only fixed names or stored values, each checked to exist in Dir.
        foreach (var cand in new[] { _requestedExe, _cfg.LastExe, "Game.exe", "GameGM.exe" })
            if (cand != null && File.Exists(Path.Combine(Dir, cand))) return cand;
        return null;
    }

    private static string? SafeExeName(string? n)
    {
        // Keeps only the file-name part, so "sub\\Game.exe" becomes "Game.exe"; any name other
        // than the two executables gives null.
        n = Path.GetFileName(n!);
        return n.Equals("Game.exe", StringComparison.OrdinalIgnoreCase) ||
               n.Equals("GameGM.exe", StringComparison.OrdinalIgnoreCase) ? n : null;
    }

    private void LaunchGameAndExit()
    {
        var exe = PickExe();
        // With no executable found, a toast is shown and the state does not change.
        if (exe == null) { ShowToast(T("t_noexe")); return; }
        SetState("opening");
        ShowToast(T("t_open"));
        try
        {
            Process.Start(new ProcessStartInfo { FileName = Path.Combine(Dir, exe), Arguments = "-launcher", WorkingDirectory = Dir, UseShellExecute = false });
            Log("Abrindo " + exe);
        }
        catch (Exception ex) { Log("Falha ao abrir " + exe + ": " + ex.Message); ShowError(ex.Message); SetState("ready"); return; }
        // The launcher closes 1.2 seconds after the game starts, which leaves the opening toast
        // visible briefly.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        t.Tick += (_, _) => { t.Stop(); Close(); };
        t.Start();
    }

    // ---------------- modal ----------------
    private void Ask(string title, string text, string? box, string? b1Text, Action? a1,
                     string? b2Text, Action? a2, bool danger = false, bool boxGold = false)
    {
        MTitle.Text = title; MText.Text = text;
        // A null box text or button text hides that element; one dialog layout covers notices,
        // confirmations and warnings.
        MBox.Visibility = box == null ? Visibility.Collapsed : Visibility.Visible;
        MBoxTxt.Text = box ?? "";
        MBoxTxt.Foreground = boxGold ? (Brush)FindResource("Ouro2")
            : new SolidColorBrush(Color.FromRgb(252, 165, 165));
        MBtn1.Visibility = b1Text == null ? Visibility.Collapsed : Visibility.Visible;
        MBtn1.Content = b1Text;
        MBtn2.Visibility = b2Text == null ? Visibility.Collapsed : Visibility.Visible;
        MBtn2.Content = b2Text;
        // Gold-box prompts such as the install confirmation use the danger button style as well.
        MBtn2.Style = (Style)FindResource(danger || boxGold ? "BtnDanger" : "Btn");
        // Each Ask replaces both handlers, so only the actions of the latest prompt run.
        _onBtn1 = a1; _onBtn2 = a2;
        Modal.Visibility = Visibility.Visible;
    }
    private void ShowError(string msg)
        => Dispatcher.Invoke(() => Ask(T("m_err_t"), msg, null, null, null, T("ok"), null));
    private void MBtn1_Click(object s, RoutedEventArgs e)
    {
        Modal.Visibility = Visibility.Collapsed;
        // The handler is cleared before it runs, so an action that opens a new Ask, as
        // ChangeInstallFolder does, keeps the handlers it just set.
        var a = _onBtn1; _onBtn1 = null; a?.Invoke();
    }
    private void MBtn2_Click(object s, RoutedEventArgs e)
    {
        Modal.Visibility = Visibility.Collapsed;
        var a = _onBtn2; _onBtn2 = null; a?.Invoke();
    }

    private void ShowToast(string msg)
    {
        ToastTxt.Text = msg; Toast.Visibility = Visibility.Visible;
        // A new toast stops the previous timer, so each message gets a full 3 seconds.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
        _toastTimer.Start();
    }

    private void Drag_Down(object s, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
    private void Min_Click(object s, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Close_Click(object s, RoutedEventArgs e) { Log("Fechado pelo X"); Close(); }

    // ===================================================================================
    //   Helpers genericos
    // ===================================================================================
    private static void Log(string line)
    {
        try
        {
            // The lock stops parallel download workers from mixing their lines; write failures are
            // ignored so logging never breaks the flow.
            lock (LogLock)
                File.AppendAllText(Path.Combine(Dir, LogFile),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {line}{Environment.NewLine}");
        }
        catch { }
    }

    private static string ReadLocalVersion()
    {
        try
        {
            string p = Path.Combine(Dir, VersionFile);
            // A missing or unreadable file gives "0", which the flow treats as a version different
            // from the manifest's.
            return File.Exists(p) ? File.ReadAllText(p).Trim() : "0";
        }
        catch { return "0"; }
    }
    private static void WriteLocalVersion(string v)
    {
        try { File.WriteAllText(Path.Combine(Dir, VersionFile), v + Environment.NewLine); } catch { }
    }
    private static async Task<Manifest> FetchManifestAsync()
    {
        string json = "";
        // The Unix-seconds query makes each fetch URL different from the last.
        await WithRetryAsync(async () => json = await Http.GetStringAsync(ManifestUrl + "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()), "Manifest");
        var m = JsonSerializer.Deserialize<Manifest>(json) ?? throw new Exception("Manifest invalido");
        // A manifest with no bins is rejected, just like JSON that cannot be parsed.
        if (m.Files == null || m.Files.Count == 0) throw new Exception("Manifest vazio");
        return m;
    }
    private static bool IsSafeExtraPath(string rel, string root, out string abs)
    {
        abs = "";
        // Rejects empty, rooted or ".."-containing paths before any resolution.
        if (string.IsNullOrWhiteSpace(rel) || rel.Contains("..") || Path.IsPathRooted(rel)) return false;
        try
        {
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator means a sibling folder whose name only starts with the root's
            // name does not pass the prefix test.
            string baseDir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return false;
            // File names in ProtectedNames, compared in lowercase, are never written.
            if (ProtectedNames.Contains(Path.GetFileName(full).ToLowerInvariant())) return false;
            abs = full; return true;
        }
        catch { return false; }
    }

    // Erros que retry pode consertar (timeout/DNS/rede/stall).
    private static bool IsTransient(Exception ex) => ex is HttpRequestException or TaskCanceledException or IOException or DownloadRetryException;
    private static async Task WithRetryAsync(Func<Task> action, string label)
    {
        // Up to 4 attempts. A non-transient error, or a failure on the 4th attempt, goes straight
        // to the caller.
        const int tries = 4;
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await action();
                if (attempt > 1) Log($"{label}: ok na tentativa {attempt}");
                return;
            }
            catch (Exception ex) when (IsTransient(ex) && attempt < tries)
            {
                // Backoff doubles for each attempt: 1000 << 0, << 1, << 2.
                int waitMs = 1000 << (attempt - 1);     // 1 s, 2 s, 4 s
                Log($"{label}: tentativa {attempt} falhou ({ex.GetType().Name}: {ex.Message}), de novo em {waitMs / 1000}s");
                await Task.Delay(waitMs);
            }
        }
    }
    private Task DownloadToAsync(string url, string finalPath, string md5, bool resume = false)
    {
        // mine tracks how many bytes this file has added to _bytesDone across retries, so a retry
        // never counts them twice.
        long mine = 0;      // bytes deste arquivo ja somados em _bytesDone
        return WithRetryAsync(async () =>
        {
            string part = finalPath + ".part";
            // Example: a failed attempt left 300 bytes in .part. With resume, have=300 and nothing
            // is added because mine is already 300; without resume, have=0 and 300 is subtracted.
            long have = resume && File.Exists(part) ? new FileInfo(part).Length : 0;
            Interlocked.Add(ref _bytesDone, have - mine);
            mine = have;

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // Appends only when the server actually answers 206; a full 200 reply undoes the
            // counted bytes and rewrites the file from the start.
            bool append = have > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
            if (!append) { Interlocked.Add(ref _bytesDone, -mine); mine = 0; }

            await using (var src = await resp.Content.ReadAsStreamAsync())
            await using (var dst = new FileStream(part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[81920];
                int n;
                while ((n = await src.ReadAsync(buf)) > 0)
                {
                    // Checked once per 80 KB buffer, so a pause takes effect after the current
                    // write.
                    await WaitIfPaused();
                    await dst.WriteAsync(buf.AsMemory(0, n));
                    Interlocked.Add(ref _bytesDone, n);
                    mine += n;
                }
            }

            // A wrong MD5 deletes the partial file and undoes its bytes; the IOException counts as
            // transient, so WithRetryAsync downloads it again from scratch.
            if (!string.Equals(Md5OfFile(part), md5, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(part); } catch { }
                Interlocked.Add(ref _bytesDone, -mine); mine = 0;
                throw new IOException("MD5 nao confere: " + Path.GetFileName(finalPath));
            }
            // The final file is replaced only after its hash matches, so a bad download never
            // overwrites a good one.
            File.Move(part, finalPath, true);
        }, "Download " + Path.GetFileName(finalPath));
    }
}
