/*
 * Holds the launcher window's three-language texts and turns the current flow state into what the
 * window shows. The static constructor fills the text, icon and protected-name tables. SetState
 * records `_state`, rewrites the title and Play button, shows or hides the progress row and starts
 * or stops `_uiTimer`, which repaints through PaintProgress. PaintProgress reads the byte counters
 * shared with the worker thread and derives percent, speed and remaining time from them. Busy,
 * read from `_state`, makes the full-check card refuse to start while a step is running, and the
 * remaining helpers format sizes, build HTTP clients, open links and rebuild the settings,
 * changelog and server-status parts of the window.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BravoFen;

public partial class MainWindow : Window
{
    // tabelas declaradas junto das constantes
    static MainWindow()
    {
        // Every key maps to three texts in the same order: Portuguese, English, Spanish. SetState
        // passes the state name straight to T, so each state it is called with needs a key here.
        // Entries with {0} are format patterns that the caller fills in.
        Tx = new()
        {
            ["auto"] = new[] { "Abrir sozinho", "Auto-open", "Abrir solo" },
            ["autoin"] = new[] { "Abrindo o jogo em {0} s", "Opening the game in {0} s", "Abriendo el juego en {0} s" },
            ["home"] = new[] { "Início", "Home", "Inicio" },
            ["upd"] = new[] { "Atualizações", "Updates", "Actualizaciones" },
            ["updsub"] = new[] { "O que mudou no jogo", "What changed in the game", "Qué cambió en el juego" },
            ["cfg"] = new[] { "Ajustes", "Settings", "Ajustes" },
            ["cfgtitle"] = new[] { "Configurações", "Settings", "Configuración" },
            ["cfgsub"] = new[] { "Preferências do launcher", "Launcher preferences", "Preferencias del launcher" },
            ["tag"] = new[] { "Launcher oficial", "Official launcher", "Launcher oficial" },
            ["news"] = new[] { "Novidades", "News", "Novedades" },
            ["events"] = new[] { "Eventos", "Events", "Eventos" },
            ["nonews"] = new[] { "Nenhuma novidade por enquanto.", "No news yet.", "Sin novedades por ahora." },
            ["noevents"] = new[] { "Nenhum evento no momento.", "No events right now.", "No hay eventos por ahora." },
            ["nochanges"] = new[] { "Nenhuma atualização registrada ainda.", "No updates yet.", "Aún no hay actualizaciones." },
            ["seeall"] = new[] { "Ver todas ›", "See all ›", "Ver todas ›" },
            ["feat"] = new[] { "DESTAQUE", "FEATURED", "DESTACADO" },
            ["more"] = new[] { "Saiba mais ›", "Read more ›", "Ver más ›" },
            ["speed"] = new[] { "Limite de download", "Download limit", "Límite de descarga" },
            ["nolimit"] = new[] { "Sem limite", "No limit", "Sin límite" },
            ["lang"] = new[] { "Idioma", "Language", "Idioma" },
            ["c_check"] = new[] { "Conferência completa", "Full check", "Verificación completa" },
            ["c_checkd"] = new[] { "Confere todos os arquivos do jogo (CRC32) e repara o que faltar ou estiver diferente.",
                "Checks every game file (CRC32) and repairs what is missing or different.",
                "Verifica todos los archivos del juego (CRC32) y repara lo que falte o sea distinto." },
            ["s_on"] = new[] { "Servidor online", "Server online", "Servidor en línea" },
            ["s_off"] = new[] { "Servidor offline", "Server offline", "Servidor fuera de línea" },
            // estados (SetState)
            ["connecting"] = new[] { "Conectando ao servidor", "Connecting to the server", "Conectando al servidor" },
            ["offline"] = new[] { "Servidor indisponível", "Server unavailable", "Servidor no disponible" },
            ["maint"] = new[] { "Em manutenção", "Under maintenance", "En mantenimiento" },
            ["self"] = new[] { "Atualizando o launcher", "Updating the launcher", "Actualizando el launcher" },
            ["install"] = new[] { "Jogo não instalado", "Game not installed", "Juego no instalado" },
            ["installing"] = new[] { "Baixando o jogo", "Downloading the game", "Descargando el juego" },
            ["extracting"] = new[] { "Extraindo arquivos", "Extracting files", "Extrayendo archivos" },
            ["checking"] = new[] { "Conferindo arquivos", "Checking files", "Verificando archivos" },
            ["update"] = new[] { "Baixando atualização", "Downloading update", "Descargando actualización" },
            ["basecheck"] = new[] { "Conferindo o pacote base", "Checking the base package", "Verificando el paquete base" },
            ["baserepair"] = new[] { "Reparando o pacote base", "Repairing the base package", "Reparando el paquete base" },
            ["ready"] = new[] { "Pronto para jogar", "Ready to play", "Listo para jugar" },
            ["running"] = new[] { "Jogo aberto", "Game running", "Juego abierto" },
            ["opening"] = new[] { "Abrindo o jogo", "Opening the game", "Abriendo el juego" },
            ["selfcheck"] = new[] { "Conferindo o launcher", "Checking the launcher", "Verificando el launcher" },
            ["selfrestart"] = new[] { "Reiniciando o launcher", "Restarting the launcher", "Reiniciando el launcher" },
            ["paused"] = new[] { "Pausado", "Paused", "En pausa" },
            // botao jogar
            ["b_play"] = new[] { "JOGAR", "PLAY", "JUGAR" },
            ["b_inst"] = new[] { "INSTALAR", "INSTALL", "INSTALAR" },
            ["b_retry"] = new[] { "TENTAR", "RETRY", "REINTENTAR" },
            ["b_run"] = new[] { "EM JOGO", "IN GAME", "EN JUEGO" },
            ["b_wait"] = new[] { "AGUARDE", "WAIT", "ESPERA" },
            // avisos e modais
            ["t_busy"] = new[] { "Aguarde: o launcher está trabalhando", "Please wait: the launcher is busy", "Espera: el launcher está trabajando" },
            ["t_noexe"] = new[] { "Game.exe não encontrado", "Game.exe not found", "No se encontró Game.exe" },
            ["t_open"] = new[] { "Abrindo o jogo...", "Opening the game...", "Abriendo el juego..." },
            ["t_auto_on"] = new[] { "Abrir sozinho ligado", "Auto-open on", "Abrir solo activado" },
            ["t_auto_off"] = new[] { "Abrir sozinho desligado", "Auto-open off", "Abrir solo desactivado" },
            ["ok"] = new[] { "OK", "OK", "OK" },
            ["m_err_t"] = new[] { "Erro", "Error", "Error" },
            ["m_inst_t"] = new[] { "Instalar o jogo", "Install the game", "Instalar el juego" },
            ["m_inst_d"] = new[] { "O jogo ({0}) será instalado nesta pasta:", "The game ({0}) will be installed in this folder:",
                "El juego ({0}) se instalará en esta carpeta:" },
            ["m_inst_b1"] = new[] { "Outra pasta", "Other folder", "Otra carpeta" },
            ["m_inst_b2"] = new[] { "Instalar aqui", "Install here", "Instalar aquí" },
            ["m_nobase"] = new[] { "O servidor não informou o pacote de instalação. Tente mais tarde.",
                "The server did not give the install package. Try again later.",
                "El servidor no indicó el paquete de instalación. Inténtalo más tarde." },
            ["m_nospace"] = new[] { "Espaço insuficiente: são necessários {0}.", "Not enough disk space: {0} needed.",
                "Espacio insuficiente: se necesitan {0}." },
            ["free"] = new[] { "livre: {0}", "free: {0}", "libre: {0}" },
            ["m_run_t"] = new[] { "Jogo aberto", "Game running", "Juego abierto" },
            ["m_run_d"] = new[] { "Feche o jogo para o launcher conferir e atualizar os arquivos.",
                "Close the game so the launcher can check and update the files.",
                "Cierra el juego para que el launcher verifique y actualice los archivos." },
            ["m_run_b1"] = new[] { "Tentar de novo", "Try again", "Reintentar" },
            ["m_run_b2"] = new[] { "Fechar o jogo", "Close the game", "Cerrar el juego" },
            ["e_base"] = new[] { "{0} arquivos do pacote base não foram reparados.", "{0} base package files could not be repaired.",
                "{0} archivos del paquete base no se repararon." },
        };
        // The keys repeat the nav keys of Tx ("home", "upd", "cfg"), so a nav item can find both
        // its label and its icon path data under one key.
        NavIcons = new()
        {
            ["home"] = "M3,11 L12,3 L21,11 M6,9 V20 H18 V9 M10,20 V14 H14 V20",
            ["upd"] = "M12,3 V14 M7,9 L12,14 L17,9 M4,17 V20 H20 V17",
            ["cfg"] = "M12,9 A3,3 0 1 1 11.99,9 Z M12,2 V5 M12,19 V22 M2,12 H5 M19,12 H22 M4.9,4.9 L7,7 M17,17 L19.1,19.1 M4.9,19.1 L7,17 M17,7 L19.1,4.9",
        };
        Thumbs = new[] { "banner1", "banner2", "banner3" };
        // arquivos do proprio launcher: um extra nunca sobrescreve
        ProtectedNames = new[]
        {
            "launcher.exe", "launcher.dll", "launcher.json", "launcher.log", "launcher.index", "launcher.basecd",
            "version.txt", "_launcher_update.bat",
        };
    }

    // estados com bytes andando: linha de progresso e _uiTimer
    static readonly string[] ByteStates = { "self", "installing", "extracting", "update", "basecheck", "baserepair" };

    // passo em andamento: jogar e conferir esperam
    private bool Busy => ByteStates.Contains(_state) || _state is "connecting" or "checking" or "opening";

    // chamado tambem do worker (ExtractWithProgress): pinta pelo Dispatcher
    private void SetState(string state, string? detail = null) => Dispatcher.Invoke(() =>
    {
        // Only the states listed in ByteStates count as moving, and only they get the progress
        // row, the timer and the speed sample.
        bool moving = ByteStates.Contains(state);
        // Calling SetState again with the same byte state, for example only to change the detail,
        // keeps the running speed sample.
        if (moving && state != _state)     // fase nova: velocidade recomeca da marca
        {
            // The mark is the byte count at the moment the phase starts, so bytes counted in an
            // earlier phase don't inflate the new speed. Interlocked.Read is needed because the
            // worker thread writes the 64-bit counter.
            _speed = 0; _speedMark = Interlocked.Read(ref _bytesDone); _speedClock.Restart();
        }
        _state = state;
        // T(state) needs a Tx key with the same name as the state, for example "ready" shows
        // "Ready to play" in English.
        UTitle.Text = T(state);
        // Without a detail the second line is cleared, so text left over from the previous state
        // does not stay on screen.
        Title2(detail ?? "");
        // Any state without its own label falls to WAIT, so "maint", "checking" and every byte
        // state show WAIT.
        PlayLbl.Text = T(state switch
        {
            "ready" => "b_play", "install" => "b_inst", "offline" => "b_retry", "running" => "b_run", _ => "b_wait",
        });
        // Tag carries whether the Play button can act. It is true only for the three states that
        // Play_Click handles.
        PlayBtn.Tag = state is "ready" or "install" or "offline";   // os tres que o Play_Click trata
        // An idle button is dimmed to 0.6 opacity but stays visible.
        PlayBtn.Opacity = (bool)PlayBtn.Tag ? 1 : 0.6;
        UProg.Visibility = moving ? Visibility.Visible : Visibility.Collapsed;
        // PaintProgress runs at once so the row does not show the numbers of the previous phase
        // until the first timer tick.
        if (moving) { _uiTimer.Start(); PaintProgress(); }
        else _uiTimer.Stop();
        // Nothing here stops `_runWatch` when the state leaves "running".
        if (state == "running") _runWatch.Start();
    });

    // linha de progresso: %, barra, velocidade, tempo restante e arquivo atual
    private void PaintProgress()
    {
        // Math.Max(1, …) keeps the division defined when the total is still 0, and the clamp then
        // caps the result at 100%. Example: 50 MB done of 200 MB gives 25%.
        long done = Interlocked.Read(ref _bytesDone), total = Math.Max(1, _bytesTotal);
        double pct = Math.Clamp(done * 100.0 / total, 0, 100);
        UPct.Text = $"{pct:0}%";
        Bar(pct);
        // bytes desde a marca (_speedMark) pelo relogio; o reparo do pacote amostra sozinho
        if (_state != "baserepair" && _speedClock.ElapsedMilliseconds > 0)
            _speed = Math.Max(0, done - Interlocked.Read(ref _speedMark)) * 1000.0 / _speedClock.ElapsedMilliseconds;
        // A non-null pause gate means paused. Speed then gives way to the "paused" text and the
        // time estimate is blanked.
        bool paused = _pauseGate != null;
        USpd.Text = paused ? T("paused") : _speed > 0 ? FmtSize((long)_speed) + "/s" : "";
        // The time left is the remaining bytes divided by bytes per second. Example: 100 MB left
        // at 10 MB/s passes 10 s to FmtEta.
        UEta.Text = !paused && _speed > 0 ? FmtEta(Math.Max(0, total - done) / _speed) : "";
        // This overwrites the detail set by SetState on every repaint. The base-package states
        // show a count such as "12/340  ·  name", and the other states show only the current file.
        Title2(_state is "basecheck" or "baserepair" ? $"{_filesDone}/{_filesTotal}  ·  {_curFile}" : _curFile);
    }

    /// <summary>
    /// RenderTransform must already be a ScaleTransform, or the cast throws. The ScaleX runs from 0
    /// to 1, so 25% gives 0.25.
    /// </summary>
    private void Bar(double pct) => ((ScaleTransform)UBar.RenderTransform).ScaleX = pct / 100;

    // segunda linha embaixo do titulo (contagem do abrir sozinho, arquivo atual)
    private void Title2(string text) => UTitle2.Text = text;

    /// <summary>
    /// The limits are binary (1 GiB, 1 MiB), and the decimal separator follows the current culture.
    /// Example: 1,572,864 bytes gives "1.5 MB", and anything under 1 MiB is whole KB, so 500 bytes
    /// shows "0 KB".
    /// </summary>
    private static string FmtSize(long b) =>
        b >= 1L << 30 ? $"{b / 1073741824.0:0.00} GB" : b >= 1L << 20 ? $"{b / 1048576.0:0.0} MB" : $"{b / 1024.0:0} KB";

    /// <summary>
    /// Each call makes a new client with the given timeout and a user-agent that ends with the
    /// launcher build, and the caller owns it.
    /// </summary>
    private static HttpClient CreateClient(TimeSpan timeout)
    {
        var c = new HttpClient { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("BravoFenLauncher/" + LauncherBuild);
        return c;
    }

    // Url do bin: absoluta fica, relativa vai para FilesBaseUrl
    private static string ToUrl(string url) => url.StartsWith("https://") ? url : FilesBaseUrl + url;

    private static void OpenUrl(string? url)
    {
        // A null or empty link does nothing.
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute hands the link to the system's default handler, and any failure is only
        // logged, so a broken link never reaches the caller.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log("Link nao abriu: " + ex.Message); }
    }

    // cards do menu Configuracoes, refeitos com os textos atuais
    private void BuildCfgCards()
    {
        // Clearing first lets the cards be rebuilt, for example after a language change, without
        // piling up copies.
        CfgCards.Children.Clear();
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = T("c_check"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        });
        body.Children.Add(new TextBlock
        {
            Text = T("c_checkd"), FontSize = 11.5, Foreground = (Brush)FindResource("Txt2"),
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 0),
        });
        var card = new Border
        {
            Padding = new(14, 12, 14, 12), CornerRadius = new(8), Cursor = Cursors.Hand, Child = body,
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 226, 184, 102)), BorderThickness = new(1),
            Background = new SolidColorBrush(Color.FromArgb(9, 255, 255, 255)),
        };
        // conferencia completa (CRC32 do pacote base), o mesmo que --repair
        card.MouseLeftButtonUp += (_, _) =>
        {
            // While Busy is true the click only shows a toast, so two flows never run together.
            if (Busy) { ShowToast(T("t_busy")); return; }
            // The auto-open countdown is cancelled so it cannot open the game while the full check
            // runs.
            CancelAutoOpen();
            // The task is discarded, so the click handler returns at once while the check goes on.
            _ = RunFlowAsync(forceVerify: true);
        };
        CfgCards.Children.Add(card);
    }

    // pagina Atualizacoes: changelog do feed
    private void RenderChangelog()
    {
        ChangeList.Children.Clear();
        // A missing feed or a feed without a changelog is treated as an empty list.
        var items = _feed?.Changelog ?? new List<FeedItem>();
        // An empty list gets a single placeholder line, and the loop below then adds nothing.
        if (items.Count == 0)
            ChangeList.Children.Add(new TextBlock
            {
                Text = T("nochanges"), Foreground = (Brush)FindResource("Txt3"), FontSize = 12.5, Margin = new(4, 16, 0, 0),
            });
        foreach (var it in items)
        {
            var row = new StackPanel { Margin = new(4, 0, 0, 18) };
            // The date goes through FmtDate, while title and text are shown as they come from the
            // feed.
            row.Children.Add(new TextBlock { Text = FmtDate(it.Date), FontSize = 10.5, Foreground = (Brush)FindResource("Txt3") });
            row.Children.Add(new TextBlock
            {
                Text = it.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new(0, 2, 0, 4),
            });
            row.Children.Add(new TextBlock
            {
                Text = it.Text, FontSize = 12, Foreground = (Brush)FindResource("Txt2"), TextWrapping = TextWrapping.Wrap,
            });
            ChangeList.Children.Add(row);
        }
    }

    // ponto e rotulo do servidor; desconhecido (null) some com o ponto
    private void PaintServer()
    {
        // Both null and "auto" count as unknown, which hides the dot and the label together.
        bool known = _srvStatus is not (null or "auto");
        SrvDot.Visibility = SrvLbl.Visibility = known ? Visibility.Visible : Visibility.Collapsed;
        // Any status other than "online" is painted as offline.
        bool on = _srvStatus == "online";
        SrvDot.Fill = new SolidColorBrush(on ? Color.FromRgb(74, 222, 128) : Color.FromRgb(248, 113, 113));
        SrvLbl.Text = T(on ? "s_on" : "s_off");
    }
}
