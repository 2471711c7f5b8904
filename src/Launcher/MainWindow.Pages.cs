/*
 * Builds and drives the launcher's main window pages. The constructor reads command-line switches,
 * wires the timers, builds the navigation pills and settings cards, and applies localized texts.
 * Once the window has loaded, it starts the feed and status downloads in parallel and then runs
 * the update flow. Every label comes from T, which picks a column of the Tx table by the language
 * index L, so changing _cfg.Lang and calling ApplyTexts relocalizes the whole window. The news
 * list, social buttons and server indicator are rebuilt from _feed and _srvStatus on the
 * dispatcher thread whenever a download finishes, and each settings toggle saves _cfg right after
 * it changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace BravoFen;

public partial class MainWindow : Window
{
    /// <summary>
    /// Read from AppContext on every access rather than stored in a field.
    /// </summary>
    private static string Dir => AppContext.BaseDirectory;

    /// <summary>
    /// Marca a CDN como lenta nesta sessao (so na primeira vez) e registra o motivo no log.
    /// </summary>
    private static void MarkCdnSlow(string why)
    {
        // The early return makes the flag and the log line happen once per session, so later calls
        // with a different reason are dropped without being logged.
        if (_cdnSlow) return;
        _cdnSlow = true;
        Log($"CDN lento/sem resposta ({why}): seguindo pelo dl.renrelin.com nesta sessao");
    }

    /// <summary>Status ao vivo do servidor: consultado a cada 30s.</summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Loaded once when the window is constructed; every handler that changes a field calls Save
    /// immediately afterwards, so the file on disk follows each toggle.
    /// </summary>
    private readonly LauncherSettings _cfg = LauncherSettings.Load();
    /// <summary>
    /// Pairs each page key with its pill in creation order. ShowPage and ApplyTexts cast each
    /// pill's Child to a StackPanel whose first child is the icon Path and whose second child is
    /// the label TextBlock.
    /// </summary>
    private readonly List<(string key, Border pill)> _nav = new();

    /// <summary>
    /// An empty string means no state has been set yet, and in that case ApplyTexts skips replaying
    /// SetState.
    /// </summary>
    private string _state = ""; // ready/updating/offline/broken/running
    private string _curFile = "";
    private readonly Stopwatch _speedClock = new();
    /// <summary>
    /// Each tick repaints download progress through PaintProgress; it is only wired here, and
    /// starting it is left to the update flow.
    /// </summary>
    private readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Each tick calls WatchRunningGame; like the progress timer, it is only wired here.
    /// </summary>
    private readonly DispatcherTimer _runWatch = new() { Interval = TimeSpan.FromSeconds(2) };
    private int _streams = 1;

    /// <summary>
    /// Troca a base da CDN pela do espelho; outras URLs passam intactas.
    /// </summary>
    private static string ViaMirror(string url) =>
        url.StartsWith(BaseUrl) ? MirrorBaseUrl + url[BaseUrl.Length..] : url;

    public MainWindow()
    {
        InitializeComponent();

        // Index 0 is the executable path. The loop stops one short of the end so that args[i + 1]
        // always exists, which means a trailing "--exe" with no value is ignored and a repeated
        // switch keeps the last value.
        var args = Environment.GetCommandLineArgs();
        for (var i = 1; i < args.Length - 1; i++)
            if (args[i].Equals("--exe", StringComparison.OrdinalIgnoreCase)) _requestedExe = SafeExeName(args[i + 1]);
        // The requested executable is saved as LastExe before the UI is built, so it persists for
        // later launches made without the switch.
        if (_requestedExe != null) { _cfg.LastExe = _requestedExe; _cfg.Save(); }

        _uiTimer.Tick += (_, _) => PaintProgress();
        _runWatch.Tick += (_, _) => WatchRunningGame();
        // BuildNav finishes by showing "home", so the "--page" check below can override that
        // default.
        BuildNav();
        BuildCfgCards();
        PaintAuto();
        ApplyTexts();
        // p > 0 skips the executable path, and p < Length - 1 guarantees that a value follows.
        // Only the first "--page" counts, and an unknown key leaves all three pages collapsed.
        var p = Array.IndexOf(args, "--page");
        if (p > 0 && p < args.Length - 1) ShowPage(args[p + 1]);

        // Network work waits for Loaded so that the window is shown before any download starts.
        Loaded += async (_, _) =>
        {
            _ = LoadFeedAsync(); // feed e so novidades: baixa em paralelo, sem travar a barra
            _ = LoadStatusAsync(); // status ao vivo: separado do feed, falha = some o ponto na hora
            // The handler is attached after the first call, so status refreshes once immediately
            // and then on every 30-second tick.
            _statusTimer.Tick += async (_, _) => await LoadStatusAsync();
            _statusTimer.Start();
            // "--repair" anywhere in the arguments, in any letter case, forces the full
            // verification pass.
            await RunFlowAsync(forceVerify: args.Any(a => a.Equals("--repair", StringComparison.OrdinalIgnoreCase)));
        };
    }

    /// <summary>
    /// Conferencia do pacote base. Na conferencia rapida, falha ao conferir nao impede
    /// jogar: so registra no log e segue.
    /// </summary>
    private async Task VerifyAndRepairBaseAsync(bool full)
    {
        // Does nothing when there is no manifest, no base entry, no URL or a size of zero or less;
        // BaseChecked is then left untouched.
        if (_manifest?.Base is not { } b || b.Url == null || b.Size <= 0) return;

        BaseIndex idx;
        List<(BaseEntry e, string dest)> bad;
        // The exception filter swallows errors only on the quick pass. With full set to true, any
        // failure propagates to the caller.
        try { (idx, bad) = await CheckBaseAsync(full); }
        catch (Exception ex) when (!full)
        {
            Log($"Pacote base: conferencia pulada ({ex.Message})");
            return;
        }
        if (bad.Count > 0)
        {
            // Com o jogo aberto nao se mexe no pacote: pede para fechar e cancela.
            if (RunningGame() != null)
            {
                SetState("running");
                AskCloseGame();
                // Throwing aborts the caller's flow before BaseChecked is saved, so the next run
                // checks the package again.
                throw new OperationCanceledException("jogo aberto");
            }
            await RepairBaseAsync(idx, bad);
        }
        // Saved whether or not anything needed repair; a null hash is stored as an empty string,
        // and the hash is lowercased so later comparisons ignore case.
        _cfg.BaseChecked = (b.Hash ?? "").ToLowerInvariant();
        _cfg.Save();
    }

    /// <summary>
    /// A key missing from Tx comes back unchanged, so an untranslated label shows its raw key
    /// instead of throwing.
    /// </summary>
    private string T(string k) => Tx.TryGetValue(k, out var a) ? a[L] : k;
    /// <summary>
    /// Formats the translated template with one argument, filling placeholder {0}.
    /// </summary>
    private string T(string k, object a) => string.Format(T(k), a);

    /// <summary>
    /// "en" maps to 1 and "es" to 2; anything else, including null, maps to 0, the Portuguese
    /// column.
    /// </summary>
    private int L => _cfg.Lang == "en" ? 1 : _cfg.Lang == "es" ? 2 : 0;

    // ------------------- interface + textos multi-idioma -------------------

    private void BuildNav()
    {
        // Each key serves three purposes: it is the page name for ShowPage, the lookup key in
        // NavIcons, and the text key for T.
        foreach (var key in new[] { "home", "upd", "cfg" })
        {
            var icon = new Path
            {
                Data = Geometry.Parse(NavIcons[key]), Stroke = Brushes.Gray, StrokeThickness = 1.7,
                Width = 22, Height = 22, Stretch = Stretch.Uniform, StrokeLineJoin = PenLineJoin.Round,
            };
            // Text is left empty here because ApplyTexts fills it in the current language.
            var txt = new TextBlock
            {
                FontSize = 8.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new(0, 4, 0, 0),
            };
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(icon);
            inner.Children.Add(txt);
            var pill = new Border
            {
                Width = 76, Height = 54, CornerRadius = new(10), Margin = new(0, 0, 0, 6), Cursor = Cursors.Hand,
                Child = inner, Background = Brushes.Transparent, Tag = key,
            };
            // A click on any pill cancels a pending auto-open before switching pages.
            pill.MouseLeftButtonUp += (_, _) =>
            {
                CancelAutoOpen();
                ShowPage(key);
            };
            NavPanel.Children.Add(pill);
            _nav.Add((key, pill));
        }
        // Shows the home page and paints the initial highlight, since ShowPage is the only place
        // where pill colors are set.
        ShowPage("home");
    }

    private void ShowPage(string key)
    {
        // Exactly one page becomes visible for a known key; an unknown key collapses all three.
        PageHome.Visibility = key == "home" ? Visibility.Visible : Visibility.Collapsed;
        PageUpd.Visibility = key == "upd" ? Visibility.Visible : Visibility.Collapsed;
        PageCfg.Visibility = key == "cfg" ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (k, pill) in _nav)
        {
            var active = k == key;
            var inner = (StackPanel)pill.Child;
            // FindResource throws if "Ouro2" or "Txt3" is missing from the resources.
            var fg = (Brush)FindResource(active ? "Ouro2" : "Txt3");
            ((Path)inner.Children[0]).Stroke = fg;
            ((TextBlock)inner.Children[1]).Foreground = fg;
            // The active pill gets a vertical gradient (angle 90) at alpha 89 of 255, about 35%
            // opacity; inactive pills lose both their fill and their border.
            pill.Background = active ? new LinearGradientBrush(
                Color.FromArgb(89, 179, 32, 42), Color.FromArgb(89, 74, 13, 18), 90) : Brushes.Transparent;
            pill.BorderBrush = active ? new SolidColorBrush(Color.FromArgb(77, 226, 184, 102)) : null;
            pill.BorderThickness = new(active ? 1 : 0);
        }
    }

    private void PaintAuto()
    {
        // Moving the knob right or left, together with the track and label colors, is the only
        // visual signal of the saved AutoOpen value.
        AutoTrack.Background = _cfg.AutoOpen ? new SolidColorBrush(Color.FromRgb(179, 32, 42))
            : new SolidColorBrush(Color.FromRgb(58, 47, 40));
        AutoKnob.HorizontalAlignment = _cfg.AutoOpen ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        AutoKnob.Fill = _cfg.AutoOpen ? Brushes.White : new SolidColorBrush(Color.FromRgb(138, 124, 108));
        AutoLbl.Foreground = _cfg.AutoOpen ? (Brush)FindResource("Ouro2") : (Brush)FindResource("Txt3");
    }

    private void AutoTg_Click(object s, MouseButtonEventArgs e)
    {
        // Cancels any pending auto-open before flipping the flag, so turning the option off also
        // stops a countdown that is already running.
        CancelAutoOpen();
        _cfg.AutoOpen = !_cfg.AutoOpen;
        _cfg.Save();
        PaintAuto();
        ShowToast(T(_cfg.AutoOpen ? "t_auto_on" : "t_auto_off"));
    }

    /// <summary>
    /// Both tab handlers only flip _showEvents and rebuild the list; no data is fetched again.
    /// </summary>
    private void TabNews_Click(object s, MouseButtonEventArgs e) { CancelAutoOpen(); _showEvents = false; RenderNews(); }
    private void TabEvents_Click(object s, MouseButtonEventArgs e) { CancelAutoOpen(); _showEvents = true; RenderNews(); }
    /// <summary>
    /// With no feed or no news items this passes null to OpenUrl.
    /// </summary>
    private void FeatMore_Click(object s, MouseButtonEventArgs e) { CancelAutoOpen(); OpenUrl(_feed?.News?.FirstOrDefault()?.Url); }
    private void SeeAll_Click(object s, MouseButtonEventArgs e) { CancelAutoOpen(); OpenUrl(SiteUrl); }

    // limite: sem limite > 1 > 2 > 5 > 10 MB/s > sem limite
    private void SpeedSel_Click(object s, RoutedEventArgs e)
    {
        CancelAutoOpen();
        int[] steps = { 0, 1, 2, 5, 10 };
        // A saved value that is not in steps (for example 3) gives IndexOf -1, and (-1 + 1) % 5 =
        // 0 resets it to no limit; from 10, (4 + 1) % 5 = 0 wraps back to 0.
        _cfg.SpeedLimitMb = steps[(Array.IndexOf(steps, _cfg.SpeedLimitMb) + 1) % steps.Length];
        _cfg.Save();
        ApplyTexts();
    }

    // idioma: Portugues > English > Espanol > Portugues; o feed vem de novo no idioma novo
    private void LangSel_Click(object s, RoutedEventArgs e)
    {
        CancelAutoOpen();
        // Cycles the languages in order: index 0 becomes "en", 1 becomes "es", and 2 becomes "pt".
        _cfg.Lang = L == 0 ? "en" : L == 1 ? "es" : "pt";
        _cfg.Save();
        ApplyTexts();
        // The feed URL carries the language, so the news must be downloaded again to appear in the
        // new language.
        _ = LoadFeedAsync();
    }

    private void ApplyTexts()
    {
        // Navigation labels are uppercased with the current culture, not with the selected
        // launcher language.
        foreach (var (key, pill) in _nav) ((TextBlock)((StackPanel)pill.Child).Children[1]).Text = T(key).ToUpper(CultureInfo.CurrentCulture);
        AutoLbl.Text = T("auto");
        TagLine.Text = T("tag"); TabNewsLbl.Text = T("news"); TabEventsLbl.Text = T("events"); SeeAllLbl.Text = T("seeall");
        FeatTag.Text = T("feat"); FeatMore.Text = T("more");
        UpdTitle.Text = T("upd"); UpdSub.Text = T("updsub");
        CfgTitle.Text = T("cfgtitle"); CfgSub.Text = T("cfgsub");
        SpeedLbl.Text = T("speed"); LangLbl.Text = T("lang");
        // A limit of 0 means unlimited and shows the localized "nolimit" text.
        SpeedSel.Content = (_cfg.SpeedLimitMb > 0 ? $"{_cfg.SpeedLimitMb} MB/s" : T("nolimit"))+ "  ▸";
        LangSel.Content = (L == 1 ? "English" : L == 2 ? "Español" : "Português") + "  ▸";
        BuildCfgCards(); // rotulos dos cards do menu Configuracoes
        RenderNews(); RenderChangelog(); // textos do feed no idioma atual
        // Replays the current state so that the status texts set by SetState also switch language.
        if (_state != "") SetState(_state);
    }

    private void BuildSocial()
    {
        SocialPanel.Children.Clear();
        // A missing feed or social list yields no buttons, and the panel is cleared in either
        // case.
        foreach (var s in _feed?.Social ?? new List<FeedSocial>())
        {
            var icon = (s.Icon ?? "").ToLowerInvariant();
            // Only icons with a bundled PNG under Assets/social pass this check. "site" passes but
            // has no case of its own, so it takes the default hover color.
            if (!new[] { "discord", "whatsapp", "instagram", "youtube", "facebook", "tiktok", "twitch", "site" }.Contains(icon)) continue;
            var hover = icon switch
            {
                "discord" => "#5865F2",
                "youtube" => "#C4302B",
                "instagram" => "#C13584",
                "whatsapp" => "#25D366",
                "facebook" => "#1877F2",
                "twitch" => "#9146FF",
                "tiktok" => "#111111",
                _ => "#8A6A2C",
            };
            var img = new Image
            {
                Width = 18, Height = 18,
                Source = new BitmapImage(new Uri($"pack://application:,,,/Assets/social/{icon}.png")),
            };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            var btn = new Border
            {
                Width = 34, Height = 34, CornerRadius = new(8), Margin = new(0, 2, 0, 2),
                Child = img, Cursor = Cursors.Hand, Background = Brushes.Transparent, Opacity = 0.6, ToolTip = s.Name,
            };
            // Copied into a local so each button's click handler keeps its own URL.
            var url = s.Url;
            btn.MouseEnter += (_, _) =>
            {
                btn.Opacity = 1;
                btn.Background = (Brush)new BrushConverter().ConvertFromString(hover);
            };
            btn.MouseLeave += (_, _) =>
            {
                btn.Opacity = 0.6;
                btn.Background = Brushes.Transparent;
            };
            btn.MouseLeftButtonUp += (_, _) => OpenUrl(url);
            SocialPanel.Children.Add(btn);
        }
    }

    private async Task LoadFeedAsync()
    {
        try
        {
            // The Unix-seconds parameter defeats caches between calls, although two requests in
            // the same second share a URL.
            var json = await Http.GetStringAsync($"{FeedUrl}?lang={_cfg.Lang}&t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            // On a failed download _feed keeps its previous value, and the rendering below still
            // runs with it.
            _feed = JsonSerializer.Deserialize<Feed>(json);
        }
        catch (Exception ex)
        {
            Log($"Feed FAILED: {ex.Message}");
        }
        // Invoke runs the rendering on the UI thread whichever thread the continuation resumes on.
        Dispatcher.Invoke(() =>
        {
            RenderNews();
            RenderChangelog();
            BuildSocial();
            PaintServer();
        });
    }

    /// <summary>Status so vale se foi atualizado ate 2 minutos antes da hora do servidor.</summary>
    private async Task LoadStatusAsync()
    {
        // Null means unknown; it stays null on any error, a non-success response, or a stale or
        // missing timestamp.
        string st = null;
        try
        {
            using var resp = await StatusHttp.GetAsync($"{StatusUrl}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
            if (resp.IsSuccessStatusCode)
            {
                var s = JsonSerializer.Deserialize<ServerStatus>(await resp.Content.ReadAsStringAsync());
                // The age is measured against the response's Date header, so the local clock does
                // not matter unless that header is absent. For example, an Updated value 100 s
                // before Date is accepted, while 130 s is rejected.
                var now = resp.Headers.Date ?? DateTimeOffset.UtcNow;
                if (s?.Status != null && s.Updated > 0
                    && Math.Abs((now - DateTimeOffset.FromUnixTimeSeconds(s.Updated)).TotalSeconds) <= 120)
                    st = s.Status;
            }
        }
        catch { }
        // Only changes are logged and repainted, so repeated failures log "desconhecido" once
        // rather than every 30 s.
        if (st == _srvStatus) return;
        Log($"Status do servidor: {st ?? "desconhecido"}");
        _srvStatus = st;
        Dispatcher.Invoke(() => PaintServer());
    }

    private void RenderNews()
    {
        NewsList.Children.Clear();
        // A 2-pixel bottom border underlines whichever tab is active.
        TabNews.BorderThickness = new(0, 0, 0, _showEvents ? 0 : 2);
        TabEvents.BorderThickness = new(0, 0, 0, _showEvents ? 2 : 0);
        TabNewsLbl.Foreground = (Brush)FindResource(_showEvents ? "Txt3" : "Ouro2");
        TabEventsLbl.Foreground = (Brush)FindResource(_showEvents ? "Ouro2" : "Txt3");

        var items = (_showEvents ? _feed?.Events : _feed?.News) ?? new List<FeedItem>();
        // The featured card always shows the first news item, even while the events tab is
        // selected.
        var top = _feed?.News?.FirstOrDefault();
        Feat.Visibility = top == null ? Visibility.Collapsed : Visibility.Visible;
        if (top != null)
        {
            FeatTitle.Text = top.Title;
            FeatText.Text = top.Text;
        }
        if (items.Count == 0)
        {
            NewsList.Children.Add(new TextBlock
            {
                Text = T(_showEvents ? "noevents" : "nonews"), Foreground = (Brush)FindResource("Txt3"),
                FontSize = 12.5, Margin = new(4, 16, 0, 0),
            });
            return;
        }

        // Counts the items so that those without an image cycle through the bundled thumbnails,
        // e.g. item 5 with three names uses Thumbs[5 % 3], which is Thumbs[2].
        var i = 0;
        foreach (var it in items)
        {
            var thumb = new Border
            {
                Width = 92, Height = 72, CornerRadius = new(6),
                BorderBrush = new SolidColorBrush(Color.FromArgb(77, 226, 184, 102)), BorderThickness = new(1),
                ClipToBounds = true,
            };
            ImageSource pic;
            // A malformed URI or a failed image load falls back to the same rotating bundled
            // banner.
            try { pic = !string.IsNullOrEmpty(it.Image) ? new BitmapImage(new Uri(it.Image)) : Banner(Thumbs[i % Thumbs.Length]); }
            catch { pic = Banner(Thumbs[i % Thumbs.Length]); }
            thumb.Background = new ImageBrush(pic) { Stretch = Stretch.UniformToFill, AlignmentX = AlignmentX.Center };

            var (chipText, chipColor) = ChipOf(it.Type);
            var chip = new Border
            {
                CornerRadius = new(9), Padding = new(7, 1, 7, 2), BorderThickness = new(1),
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderBrush = new SolidColorBrush(Color.FromArgb(102, chipColor.R, chipColor.G, chipColor.B)),
                Background = new SolidColorBrush(Color.FromArgb(36, chipColor.R, chipColor.G, chipColor.B)),
                Child = new TextBlock
                {
                    Text = chipText, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(chipColor),
                },
            };

            var head = new DockPanel();
            var date = new TextBlock
            {
                Text = FmtDate(it.Date), FontSize = 10.5, Foreground = (Brush)FindResource("Txt3"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The date must be added before the chip. DockPanel fills the remaining space with its
            // last child, so the chip takes what is left while the date stays docked right.
            DockPanel.SetDock(date, Dock.Right);
            head.Children.Add(date);
            head.Children.Add(chip);

            var body = new StackPanel { Margin = new(12, 0, 0, 0) };
            body.Children.Add(head);
            body.Children.Add(new TextBlock
            {
                Text = it.Title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
                Margin = new(0, 5, 0, 3), TextTrimming = TextTrimming.CharacterEllipsis,
            });
            body.Children.Add(new TextBlock
            {
                Text = it.Text, FontSize = 11.5, Foreground = (Brush)FindResource("Txt2"),
                TextWrapping = TextWrapping.Wrap, MaxHeight = 32, TextTrimming = TextTrimming.CharacterEllipsis,
            });

            var row = new DockPanel();
            // The thumbnail docks left and the body, added last, fills the rest of the row.
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(body);

            var card = new Border
            {
                Padding = new(4, 11, 4, 11),
                BorderBrush = new SolidColorBrush(Color.FromArgb(26, 226, 184, 102)), BorderThickness = new(0, 0, 0, 1),
                Child = row, Cursor = Cursors.Hand, Background = Brushes.Transparent,
            };
            // A per-item copy, so each card's click handler opens its own link.
            var url = it.Url;
            card.MouseEnter += (_, _) => card.Background = new SolidColorBrush(Color.FromArgb(9, 255, 255, 255));
            card.MouseLeave += (_, _) => card.Background = Brushes.Transparent;
            card.MouseLeftButtonUp += (_, _) => OpenUrl(url);
            NewsList.Children.Add(card);
            i++;
        }
    }

    /// <summary>
    /// Loads a JPG that is bundled with the application as a resource, looked up by name.
    /// </summary>
    private static ImageSource Banner(string name) =>
        new BitmapImage(new Uri($"pack://application:,,,/Assets/{name}.jpg"));

    /// <summary>
    /// Any other type, including null, gets the news chip, whose label is a fixed string per
    /// language rather than a lookup through T.
    /// </summary>
    private (string, Color) ChipOf(string type) => type switch
    {
        "event" => (T("events").ToUpper(), Color.FromRgb(134, 239, 172)),
        "update" => (T("upd").ToUpper(), Color.FromRgb(147, 197, 253)),
        _ => (L == 1 ? "NEWS" : L == 2 ? "NOVEDADES" : "NOVIDADES", Color.FromRgb(246, 220, 156)),
    };

    /// <summary>
    /// Parsing uses the current culture. English shows the month first and the other languages show
    /// the day first; unparseable input is returned as is, and null becomes an empty string.
    /// </summary>
    private string FmtDate(string iso) =>
        DateTime.TryParse(iso, out var d) ? d.ToString(L == 1 ? "MM/dd/yyyy" : "dd/MM/yyyy") : iso ?? "";
}
