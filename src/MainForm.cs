/*
 * Runs the launcher window: it builds every control in code, lays them out by hand from a 720×524
 * design grid scaled to the window's DPI, and paints the gold frame itself. DPI changes arrive
 * through WndProc, OnHandleCreated and OnResize, and all three funnel into ApplyDpiAndLayout. That
 * method is guarded by _inLayout and shares _currentDpi and the font bookkeeping with MakeFont,
 * FitFont and AssignOwnedFont. Once the form is shown it runs one of three paths: the stress test,
 * the screenshot capture, or the normal update flow. The update flow fetches the manifest, may
 * self-update and restart, then updates game files and enables the play/retry button.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BylinaLauncher;

/// <summary>
/// Launcher UI: per-monitor DPI scaling, dynamic layout,
/// owned-font lifecycle with deferred disposal, and exception-contained rendering that
/// cannot crash the process mid-resize or across monitors.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Fixed palette. BgTop and BgDark form the background gradient, the gold shades draw the
    /// frame, corners and separator, and the cream and bone shades are used for label text.
    /// </summary>
    internal static readonly Color BgDark = Color.FromArgb(20, 14, 10);
    internal static readonly Color BgTop = Color.FromArgb(33, 21, 13);
    internal static readonly Color GoldBright = Color.FromArgb(255, 224, 130);
    internal static readonly Color Gold = Color.FromArgb(255, 214, 110);
    internal static readonly Color GoldDeep = Color.FromArgb(224, 165, 38);
    internal static readonly Color GoldOuter = Color.FromArgb(132, 96, 38);
    internal static readonly Color Cream = Color.FromArgb(242, 228, 196);
    internal static readonly Color Bone = Color.FromArgb(196, 184, 160);
    internal static readonly Color BoneMuted = Color.FromArgb(148, 136, 114);

    /// <summary>
    /// Set once by the constructor; these select which path the Shown handler runs and supply the
    /// paths used for launching and updating.
    /// </summary>
    private readonly LauncherConfig _config;
    private readonly string _exePath;
    private readonly bool _autoLaunch;
    private readonly string? _previewScreenshotPath;
    private readonly int? _simulateDpiSwitch;
    private readonly bool _stressTestDpi;
    /// <summary>
    /// Cancelled when the form starts closing; its token is passed to every UpdateEngine call, so
    /// pending network work ends with OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    private readonly PictureBox _picLogo;
    private readonly Label _lblTitle;
    private readonly Label _lblSubtitle;
    private readonly Label _lblVersion;
    private readonly Label _lblNotesHdr;
    private readonly Label _lblLauncherVer;
    private readonly ThemedChangelogPanel _changelog;
    private readonly Label _lblStage;
    private readonly Label _lblDetail;
    private readonly GoldProgressBar _progressBar;
    private readonly ThemedButton _btnPlay;
    private readonly ThemedButton _btnFolder;

    /// <summary>
    /// Stays null until the manifest fetch succeeds; LaunchGame falls back to a default exe name
    /// while it is null.
    /// </summary>
    private ReleaseManifest? _manifest;
    /// <summary>
    /// True only after UpdateGameAsync completed; OnPlayClicked uses it to choose between launching
    /// and retrying.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set for the duration of ApplyDpiAndLayout, because setting ClientSize inside it raises
    /// OnResize, which would otherwise re-enter layout.
    /// </summary>
    private bool _inLayout;

    /// <summary>
    /// Every font assigned to a scalable control is tracked here once and disposed exactly
    /// once at form disposal (deferred retired fonts are disposed in the same sweep).
    /// </summary>
    private readonly Dictionary<Control, Font> _ownedFonts = [];

    /// <summary>Fonts replaced during a resize/DPI burst. Never disposed synchronously
    /// while the WinForms paint/layout stack may still be drawing them.</summary>
    private readonly List<Font> _retiredFonts = [];

    /// <summary>Last applied per-monitor DPI. Tracked manually so 108/120/168/192%
    /// scale factors round-trip cleanly even if <see cref="Control.DeviceDpi"/> is quantized.</summary>
    private int _currentDpi = 96;

    /// <summary>Control.DeviceDpi is missing from Mono's WinForms; the screen's DPI stands in.</summary>
    private new int DeviceDpi
    {
        get
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)g.DpiX;
        }
    }

    /// <summary>
    /// Both start at -1 so the first layout always builds every font and fits the title; afterwards
    /// fonts are rebuilt only when the DPI or the title width actually changes.
    /// </summary>
    private int _lastFontDpi = -1;
    private int _lastTitleWidth = -1;

    /// <summary>Design space at 96 DPI for all metrics below.</summary>
    private const int DesignWidth = 720;

    /// <summary>
    /// Every S(...) metric in ApplyDpiAndLayout assumes this 720×524 client area at 96 DPI.
    /// </summary>
    private const int DesignHeight = 524;

    /// <summary>
    /// Windows sends this message when the window moves to a monitor with a different DPI; WndProc
    /// handles it, and SendSimulatedDpi forges it.
    /// </summary>
    private const int WmDpiChanged = 0x02E0;

    /// <summary>
    /// Typed SendMessage overload that passes a RECT by reference, so a simulated WM_DPICHANGED
    /// carries its suggested rectangle the same way a real one does.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessageRect(nint hWnd, uint msg, nint wParam, ref NativeRect lParam);

    /// <summary>
    /// Returns the DPI of the monitor the window is on; QueryWindowDpi only calls it once a handle
    /// exists.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(nint hWnd);

    /// <summary>
    /// The constructor creates and adds the controls, runs a first layout at design size, then
    /// wires Shown to pick a run mode: the stress test takes precedence over the preview capture,
    /// and the update flow runs only when neither is requested.
    /// </summary>
    public MainForm(LauncherConfig config, string exePath, bool autoLaunch,
        string? previewScreenshotPath = null, int? simulateDpiSwitch = null, bool stressTestDpi = false)
    {
        _config = config;
        _exePath = exePath;
        _autoLaunch = autoLaunch;
        _previewScreenshotPath = previewScreenshotPath;
        _simulateDpiSwitch = simulateDpiSwitch;
        _stressTestDpi = stressTestDpi;
        // Provisional value taken before any native handle exists; OnHandleCreated replaces it
        // with the window's real DPI.
        _currentDpi = ClampDpi(DeviceDpi);

        // Manual scaling: the form scales itself from the current DPI.
        AutoScaleMode = AutoScaleMode.None;

        Text = "Былинная сеча — Лаунчер";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = BgDark;
        ForeColor = Cream;
        DoubleBuffered = true;

        // A missing embedded resource only leaves the default icon or an empty logo box; it never
        // throws.
        var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BylinaLauncher.app.ico");
        if (iconStream != null)
        {
            Icon = new Icon(iconStream);
        }

        _picLogo = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        var logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BylinaLauncher.logo.png");
        if (logoStream != null)
        {
            _picLogo.Image = Image.FromStream(logoStream); // stream kept alive while the PictureBox owns the image
        }

        Controls.Add(_picLogo);

        _lblTitle = new Label
        {
            Text = "БЫЛИННАЯ СЕЧА",
            ForeColor = GoldBright,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            AutoEllipsis = false,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_lblTitle);

        _lblSubtitle = new Label
        {
            Text = "Славянская сеча 5×5 · Явь против Нави",
            ForeColor = BoneMuted,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_lblSubtitle);

        _lblVersion = new Label
        {
            Text = "Проверка обновлений…",
            ForeColor = Cream,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_lblVersion);

        _lblNotesHdr = new Label
        {
            Text = "ЧТО НОВОГО",
            ForeColor = Gold,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            TextAlign = ContentAlignment.BottomLeft,
        };
        Controls.Add(_lblNotesHdr);

        var asmVer = Assembly.GetExecutingAssembly().GetName().Version;
        // Shows only major.minor.build of the assembly version, with a literal fallback when the
        // version is absent.
        var displayVer = asmVer is not null ? $"{asmVer.Major}.{asmVer.Minor}.{asmVer.Build}" : "1.2.1";
        _lblLauncherVer = new Label
        {
            Text = "Лаунчер v" + displayVer,
            ForeColor = BoneMuted,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            TextAlign = ContentAlignment.BottomRight,
        };
        Controls.Add(_lblLauncherVer);

        _changelog = new ThemedChangelogPanel();
        // Placeholder text shown until the manifest's patch notes arrive.
        _changelog.SetNotes(["Подключение к серверу обновлений…"]);
        Controls.Add(_changelog);

        _lblStage = new Label
        {
            Text = "Подготовка…",
            ForeColor = Cream,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_lblStage);

        _lblDetail = new Label
        {
            Text = "",
            ForeColor = Bone,
            BackColor = Color.Transparent,
            UseMnemonic = false,
            AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
        };
        Controls.Add(_lblDetail);

        _progressBar = new GoldProgressBar();
        Controls.Add(_progressBar);

        // Starts disabled. RunUpdateFlowAsync enables it either as play after a successful update
        // or as retry after a failure.
        _btnPlay = new ThemedButton(primary: true)
        {
            Text = "ОБНОВЛЕНИЕ…",
            Enabled = false,
            Cursor = Cursors.Hand,
        };
        _btnPlay.Click += (_, _) => OnPlayClicked();
        Controls.Add(_btnPlay);

        _btnFolder = new ThemedButton(primary: false)
        {
            Text = "Папка игры",
            Cursor = Cursors.Hand,
        };
        _btnFolder.Click += (_, _) =>
        {
            // Creating the folder first means the shell always has a folder to open, even before
            // the first install.
            Directory.CreateDirectory(_config.InstallDir);
            Process.Start(new ProcessStartInfo
            {
                FileName = _config.InstallDir,
                UseShellExecute = true,
            });
        };
        Controls.Add(_btnFolder);

        // This first layout runs before the handle exists, at the DeviceDpi estimate;
        // OnHandleCreated lays out again if the native DPI differs.
        ApplyDpiAndLayout(resizeClientToDesign: true);

        Shown += async (_, _) =>
        {
            if (_stressTestDpi)
            {
                await RunDpiStressTestAsync();
            }
            else if (!string.IsNullOrEmpty(_previewScreenshotPath))
            {
                await CapturePreviewAndExitAsync(_previewScreenshotPath);
            }
            else
            {
                await RunUpdateFlowAsync();
            }
        };
        // Cancellation makes any awaited update call throw OperationCanceledException, which
        // RunUpdateFlowAsync catches silently.
        FormClosing += (_, _) => _cts.Cancel();
    }

    /// <summary>Accepts DPIs from 48 up to 480; values below 48 fall back to 96.</summary>
    private static int ClampDpi(int dpi)
    {
        // Examples: 30 becomes 96 (treated as an unusable reading), 144 stays 144, and 600 becomes
        // 480.
        return dpi >= 48 ? Math.Clamp(dpi, 48, 480) : 96;
    }

    /// <summary>
    /// Ratio to the 96-DPI design space, e.g. 120 DPI gives 1.25 and 144 gives 1.5.
    /// </summary>
    private float DpiScale => _currentDpi / 96f;

    /// <summary>Scale a 96-DPI logical pixel value to the current monitor's DPI.</summary>
    private int S(int logicalPx) => Math.Max(0, (int)Math.Round(logicalPx * DpiScale));

    /// <summary>
    /// base.Dispose runs first so the child controls are gone before the fonts they used are
    /// disposed; each Dispose call is wrapped so one failure cannot stop the rest of the sweep.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _cts.Dispose();

            foreach (var font in _ownedFonts.Values)
            {
                try { font.Dispose(); } catch { /* shutdown path */ }
            }
            _ownedFonts.Clear();

            // Everything that was retired mid-flight is unreferenced now (controls are
            // disposed child-first by base.Dispose), so it is safe to collect it here.
            foreach (var font in _retiredFonts)
            {
                try { font.Dispose(); } catch { /* shutdown path */ }
            }
            _retiredFonts.Clear();
        }
    }

    /// <summary>
    /// Reading Handle requires a created window, so the authoritative DPI query can only happen
    /// here or later.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Once the native handle exists, GetDpiForWindow is authoritative
        // (DeviceDpi can lag behind the monitor at startup).
        var nativeDpi = QueryWindowDpi();
        if (nativeDpi != _currentDpi)
        {
            _currentDpi = nativeDpi;
            ApplyDpiAndLayout(resizeClientToDesign: true);
        }
    }

    /// <summary>
    /// WM_DPICHANGED is consumed here and never passed to base.WndProc, so the form's own scaling
    /// is the only scaling applied. An out-of-range DPI or an exception still ends in returning
    /// zero, which marks the message as handled.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmDpiChanged)
        {
            try
            {
                // The low word of wParam holds the X-axis DPI; SendSimulatedDpi packs the same
                // value into both words.
                var newDpi = (int)(m.WParam.ToInt64() & 0xFFFF);
                if (newDpi is >= 48 and <= 480)
                {
                    _currentDpi = newDpi;
                    // While minimized the new DPI is only recorded; layout runs later through
                    // OnResize or an explicit ApplyDpiAndLayout after restore.
                    if (WindowState != FormWindowState.Minimized)
                    {
                        if (m.LParam != IntPtr.Zero)
                        {
                            var suggested = Marshal.PtrToStructure<NativeRect>(m.LParam);
                            // Only the location is taken from the suggested rectangle; the size
                            // comes from ApplyDpiAndLayout resizing the client area to the scaled
                            // design size.
                            SetBounds(suggested.Left, suggested.Top, Width, Height, BoundsSpecified.Location);
                        }
                        ApplyDpiAndLayout(resizeClientToDesign: true);
                        Invalidate(invalidateChildren: true);
                        // Update forces the repaint to happen now instead of waiting for the
                        // message queue, so the frame drawn after the switch already uses the new
                        // metrics.
                        Update();
                    }
                }
            }
            catch (Exception ex)
            {
                LauncherLog.Error("WndProc.WM_DPICHANGED", ex);
            }
            m.Result = IntPtr.Zero;
            return;
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Handles user- or code-driven client size changes without snapping back to the design size;
    /// tiny or minimized states are skipped because there is nothing meaningful to lay out.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_inLayout || IsDisposed || WindowState == FormWindowState.Minimized)
        {
            return;
        }
        if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
        {
            return;
        }
        ApplyDpiAndLayout(resizeClientToDesign: false);
        Invalidate(invalidateChildren: true);
    }

    /// <summary>
    /// Recompute bounds and (re)create fonts when the DPI or title width changed. Reentrancy
    /// is refused: layout only ever runs on the UI thread, so a nested call is a dropped
    /// resize burst frame, never a crash.
    /// </summary>
    private void ApplyDpiAndLayout(bool resizeClientToDesign)
    {
        if (_inLayout || IsDisposed)
        {
            return;
        }
        // With resizeClientToDesign true, the method proceeds even when minimized or collapsed,
        // because the client size is reset to design size first, unless minimized.
        if (!resizeClientToDesign && (WindowState == FormWindowState.Minimized
            || ClientSize.Width <= 1 || ClientSize.Height <= 1))
        {
            return;
        }

        // The finally block always clears _inLayout and resumes layout, including on the early
        // return and after a logged exception, so a failed pass cannot leave the form suspended.
        _inLayout = true;
        try
        {
            SuspendLayout();

            if (resizeClientToDesign && WindowState != FormWindowState.Minimized)
            {
                ClientSize = new Size(Math.Max(1, S(DesignWidth)), Math.Max(1, S(DesignHeight)));
            }

            var cw = ClientSize.Width;
            var ch = ClientSize.Height;
            if (cw <= 1 || ch <= 1)
            {
                return;
            }

            // ----- Header region -----
            var pad = S(28);
            // At 96 DPI and 720×524, pad is 28 and contentW is 664; contentW never drops below
            // S(240), even in a tiny window.
            var contentW = Math.Max(S(240), cw - pad * 2);

            var logoW = S(164);
            var logoH = S(124);
            _picLogo.Bounds = new Rectangle(pad, S(24), logoW, logoH);

            // At 96 DPI textLeft is 28+164+20 = 212 and textW is 720-212-28 = 480, with S(140) as
            // the floor.
            var textLeft = pad + logoW + S(20);
            var textW = Math.Max(S(140), cw - textLeft - pad);

            var fontsChanged = _lastFontDpi != _currentDpi;

            _lblTitle.Bounds = new Rectangle(textLeft, S(28), textW, S(44));
            // The title is the only font that depends on width, so it is refitted whenever the
            // text column changes width, even when the DPI did not change.
            if (fontsChanged || _lastTitleWidth != textW)
            {
                // The fit target is 4 logical pixels narrower than the label to leave room for
                // glyph overhang.
                AssignOwnedFont(_lblTitle, FitFont("Georgia", maxPt: 20f, minPt: 12f,
                    FontStyle.Bold, _lblTitle.Text, Math.Max(S(80), textW - S(4))));
                _lastTitleWidth = textW;
            }

            if (fontsChanged)
            {
                // All other fonts depend only on DPI, so they are rebuilt once per DPI change and
                // reused across plain resizes.
                AssignOwnedFont(_lblSubtitle, MakeFont("Segoe UI", 9.5f, FontStyle.Regular));
                AssignOwnedFont(_lblVersion, MakeFont("Segoe UI", 10f, FontStyle.Bold));
                AssignOwnedFont(_lblNotesHdr, MakeFont("Segoe UI", 9f, FontStyle.Bold));
                AssignOwnedFont(_lblLauncherVer, MakeFont("Segoe UI", 8.5f, FontStyle.Regular));
                AssignOwnedFont(_changelog, MakeFont("Segoe UI", 9.5f, FontStyle.Regular));
                AssignOwnedFont(_lblStage, MakeFont("Segoe UI", 10.5f, FontStyle.Bold));
                AssignOwnedFont(_lblDetail, MakeFont("Segoe UI", 9f, FontStyle.Regular));
                AssignOwnedFont(_progressBar, MakeFont("Segoe UI", 9f, FontStyle.Bold));
                AssignOwnedFont(_btnPlay, MakeFont("Segoe UI", 11.5f, FontStyle.Bold));
                AssignOwnedFont(_btnFolder, MakeFont("Segoe UI", 10f, FontStyle.Regular));
                _lastFontDpi = _currentDpi;
            }

            _lblSubtitle.Bounds = new Rectangle(textLeft, S(82), textW, S(22));
            _lblVersion.Bounds = new Rectangle(textLeft, S(110), textW, S(26));

            // ----- Footer (progress + buttons) anchored to the bottom edge -----
            var footerH = S(46);
            // The footer sits pad pixels above the bottom edge but never above y=S(240); at 96 DPI
            // it starts at 524-28-46 = 450.
            var footerTop = Math.Max(S(240), ch - pad - footerH);
            var gap = S(14);
            // Folder width is a third of contentW, kept between S(80) and S(176); play takes the
            // rest. At 96 DPI that gives 176 and 664-176-14 = 474.
            var folderW = Math.Min(S(176), Math.Max(S(80), contentW / 3));
            var playW = Math.Max(S(100), contentW - folderW - gap);

            // Buttons, progress bar and changelog receive the scale before their new bounds are
            // set, so the repaint caused by the bounds change already uses the new scale.
            _btnPlay.SetDpiScale(DpiScale);
            _btnPlay.Bounds = new Rectangle(pad, footerTop, playW, footerH);

            _btnFolder.SetDpiScale(DpiScale);
            _btnFolder.Bounds = new Rectangle(pad + playW + gap, footerTop, folderW, footerH);

            var barH = S(36);
            // The progress and label rows stack upward from the footer. At 96 DPI the bar top is
            // 450-16-36 = 398, the detail top is 398-6-22 = 370, and the stage top is 370-2-26 =
            // 342.
            var barTop = footerTop - S(16) - barH;
            var detailH = S(22);
            var detailTop = barTop - S(6) - detailH;
            var stageTop = detailTop - S(2) - S(26);

            _lblStage.Bounds = new Rectangle(pad, stageTop, contentW, S(26));
            _lblDetail.Bounds = new Rectangle(pad, detailTop, contentW, detailH);

            _progressBar.SetDpiScale(DpiScale);
            _progressBar.Bounds = new Rectangle(pad, barTop, contentW, barH);

            // ----- Changelog panel fills the flexible middle band -----
            var notesHdrTop = S(162);
            var notesHdrH = S(22);
            // The notes header and the launcher-version label share one row: the version takes up
            // to S(200) on the right, and the header gets the remainder, at least S(80).
            var launcherVerW = Math.Min(S(200), contentW / 2);
            _lblNotesHdr.Bounds = new Rectangle(pad, notesHdrTop, Math.Max(S(80), contentW - launcherVerW), notesHdrH);
            _lblLauncherVer.Bounds = new Rectangle(cw - pad - launcherVerW, notesHdrTop, launcherVerW, notesHdrH);

            var changelogTop = notesHdrTop + notesHdrH + S(6);
            // The changelog fills what is left between the header row and the stage label, with
            // S(48) as the floor. At 96 DPI it is 190 to 328, a height of 138.
            var changelogH = Math.Max(S(48), stageTop - S(14) - changelogTop);

            _changelog.SetDpiScale(DpiScale);
            _changelog.Bounds = new Rectangle(pad, changelogTop, contentW, changelogH);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("ApplyDpiAndLayout", ex);
        }
        finally
        {
            ResumeLayout(performLayout: true);
            _inLayout = false;
        }
    }

    /// <summary>Creates a pixel-sized font for the tracked <see cref="_currentDpi"/>
    /// rather than <see cref="Control.DeviceDpi"/>, clamped to a sane pixel range.</summary>
    private Font MakeFont(string family, float ptAt96Dpi, FontStyle style)
    {
        // Points become pixels at the tracked DPI, e.g. 10 pt at 96 DPI is about 13.3 px and at
        // 144 DPI is 20 px; NaN or infinity falls back to 12 px, and the result is clamped to
        // 6–200 px.
        var px = ptAt96Dpi * (_currentDpi / 72f);
        if (float.IsNaN(px) || float.IsInfinity(px))
        {
            px = 12f;
        }
        var clamped = Math.Clamp(px, 6f, 200f);
        return new Font(family, clamped, style, GraphicsUnit.Pixel);
    }

    /// <summary>Largest font in [<paramref name="minPt"/>, <paramref name="maxPt"/>] whose
    /// rendered width fits <paramref name="maxWidthPx"/> at the current DPI.</summary>
    private Font FitFont(string family, float maxPt, float minPt, FontStyle style, string text, int maxWidthPx)
    {
        // Limits below 40 px are raised to 40. The loop steps down by 0.5 pt, so 20→12 tries at
        // most 17 sizes; each rejected candidate is disposed right away, and the returned font
        // belongs to the caller.
        var limit = Math.Max(40, maxWidthPx);
        for (var pt = maxPt; pt >= minPt; pt -= 0.5f)
        {
            var font = MakeFont(family, pt, style);
            var width = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding).Width;
            if (width <= limit)
            {
                return font;
            }
            font.Dispose();
        }
        // Reached only when even minPt is too wide; the text is then shown at minPt regardless of
        // width.
        return MakeFont(family, minPt, style);
    }

    /// <summary>Single place that owns & assigns fonts to scalable controls. The control's
    /// previously OWNED font (only ever assigned here) is retired for deferred disposal;
    /// externally-assigned fonts (ThemedButton defaults) are never disposed by us.</summary>
    private void AssignOwnedFont(Control control, Font nextFont)
    {
        // The previous owned font is looked up before it is overwritten. On a control's first
        // assignment nothing is found, so nothing is retired, and fonts the control already had
        // from elsewhere are never disposed.
        _ownedFonts.TryGetValue(control, out var previous);
        control.Font = nextFont;
        _ownedFonts[control] = nextFont;

        if (previous is not null && !ReferenceEquals(previous, nextFont))
        {
            // Never dispose synchronously: previously assigned fonts may still be captured
            // by the WinForms paint/layout stack in a resize burst. Post a flush instead.
            _retiredFonts.Add(previous);
            if (IsHandleCreated && !IsDisposed)
            {
                // BeginInvoke queues the flush behind the current message, so it runs after the
                // ongoing layout and paint have returned; if posting fails, Dispose disposes the
                // retired list.
                try { BeginInvoke(new Action(FlushRetiredFonts)); }
                catch { /* teardown; Dispose will flush */ }
            }
        }
    }

    /// <summary>
    /// Several posted flushes can be queued during a burst; the first empties the list, and later
    /// ones return at the count check.
    /// </summary>
    private void FlushRetiredFonts()
    {
        if (IsDisposed || _retiredFonts.Count == 0)
        {
            return;
        }
        foreach (var font in _retiredFonts)
        {
            try { font.Dispose(); } catch { /* shutdown path */ }
        }
        _retiredFonts.Clear();
    }

    private int QueryWindowDpi()
    {
        try
        {
            // Values outside 48–480, or a failing native call, fall through to the clamped
            // DeviceDpi.
            var dpi = GetDpiForWindow(Handle);
            if (dpi is >= 48 and <= 480)
            {
                return (int)dpi;
            }
        }
        catch
        {
            // Native call unavailable on this OS; fall back to the managed runtime value.
        }
        return ClampDpi(DeviceDpi);
    }

    /// <summary>
    /// Paints the full-client vertical gradient from BgTop to BgDark; a degenerate client size is
    /// skipped because a gradient brush needs a non-empty rectangle.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
        {
            return;
        }
        try
        {
            var g = e.Graphics;
            var rect = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            using var bg = new LinearGradientBrush(rect, BgTop, BgDark, LinearGradientMode.Vertical);
            g.FillRectangle(bg, rect);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("MainForm.OnPaintBackground", ex);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (ClientSize.Width <= 1 || ClientSize.Height <= 1)
        {
            return;
        }
        try
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var outerInset = S(7);
            var innerInset = S(11);

            // The frame is drawn only when the client is wider and taller than both inner insets
            // plus a small margin, so tiny sizes produce no inverted rectangles. The -1 keeps the
            // right and bottom strokes inside the client area.
            if (ClientSize.Width > innerInset * 2 + 4 && ClientSize.Height > innerInset * 2 + 4)
            {
                using (var outerPen = new Pen(GoldOuter, Math.Max(1f, S(1))))
                {
                    g.DrawRectangle(outerPen, outerInset, outerInset,
                        ClientSize.Width - outerInset * 2 - 1, ClientSize.Height - outerInset * 2 - 1);
                }
                using (var innerPen = new Pen(GoldDeep, Math.Max(1.5f, DpiScale * 1.5f)))
                {
                    g.DrawRectangle(innerPen, innerInset, innerInset,
                        ClientSize.Width - innerInset * 2 - 1, ClientSize.Height - innerInset * 2 - 1);
                }

                // Corner brackets scale with DPI
                var bracket = S(14);
                var off = innerInset;
                using var cornerPen = new Pen(GoldBright, Math.Max(2f, DpiScale * 2f));
                var rx = ClientSize.Width - off - 1;
                var ry = ClientSize.Height - off - 1;
                g.DrawLine(cornerPen, off, off, off + bracket, off);
                g.DrawLine(cornerPen, off, off, off, off + bracket);
                g.DrawLine(cornerPen, rx - bracket, off, rx, off);
                g.DrawLine(cornerPen, rx, off, rx, off + bracket);
                g.DrawLine(cornerPen, off, ry, off + bracket, ry);
                g.DrawLine(cornerPen, off, ry - bracket, off, ry);
                g.DrawLine(cornerPen, rx - bracket, ry, rx, ry);
                g.DrawLine(cornerPen, rx, ry - bracket, rx, ry);
            }

            // Separator under the title block.
            var lineY = S(76);
            var lineLeft = _lblTitle.Left;
            var lineW = _lblTitle.Width;
            if (lineW >= 4)
            {
                using var sepBrush = new LinearGradientBrush(
                    new Point(lineLeft, lineY), new Point(lineLeft + lineW, lineY),
                    GoldDeep, Color.FromArgb(0x28, GoldDeep));
                using var sepPen = new Pen(sepBrush, Math.Max(1f, DpiScale));
                g.DrawLine(sepPen, lineLeft, lineY, lineLeft + lineW, lineY);
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("MainForm.OnPaint", ex);
        }
    }

    /// <summary>
    /// Fills every label, the changelog and the progress bar with fixed sample content so
    /// screenshots and the stress test render a representative, mid-download screen without any
    /// network access.
    /// </summary>
    private void PopulateSamplePreviewState()
    {
        _lblVersion.Text = "Версия 0.1.0-1210d · Sim 1210d-9f3a81e2";
        _changelog.SetNotes(
        [
            "Умные боты (BotStrategist, роли, тактические команды в чате и совместный пуш линий)",
            "Туман войны с честной линией видимости (LOS) и маскировкой в кустах",
            "Звук, привязанный к видимости, и обновлённые иконки предметов с тир-рамками",
            "Мгновенное переподключение при обновлении сервера без обрыва матча",
            "Улучшенный экран загрузки без просвечивания камеры до первого кадра лобби",
            "Оптимизация сетевого протокола и стабильности lockstep-симуляции",
            "Исправлен сбой GDI+ при перетаскивании лаунчера между мониторами с разным DPI",
            "Добавлен установщик Windows с ярлыками и чистым удалением игры",
        ]);
        _lblStage.Text = "Загрузка версии 0.1.0-1210d";
        _lblDetail.Text = "1.04 ГБ / 2.48 ГБ · 18.4 МБ/с";
        _progressBar.Value = 0.42;
        _btnPlay.Text = "ОБНОВЛЕНИЕ…";
        _btnPlay.Enabled = false;
    }

    /// <summary>Sends a native WM_DPICHANGED to THIS window, scaling the suggested
    /// rect exactly like a move between monitors.</summary>
    private void SendSimulatedDpi(int targetDpi)
    {
        // The window is scaled by the target-to-current DPI ratio, e.g. 96 to 144 is 1.5, so 736
        // px wide becomes 1104. The current DPI is floored at 48 to avoid dividing by zero.
        var ratio = targetDpi / (double)Math.Max(48, _currentDpi);
        var newW = Math.Max(1, (int)Math.Round(Width * ratio));
        var newH = Math.Max(1, (int)Math.Round(Height * ratio));
        var suggested = new NativeRect { Left = Left, Top = Top, Right = Left + newW, Bottom = Top + newH };
        // WM_DPICHANGED carries the X DPI in the low word and the Y DPI in the high word; both are
        // set to the target.
        nint wParam = (targetDpi << 16) | (targetDpi & 0xFFFF);
        SendMessageRect(Handle, WmDpiChanged, wParam, ref suggested);
    }

    /// <summary>Headless exercise: rapid monitor DPI switches while visible, back-to-back
    /// resizes, a 0-sized client, then minimize/restore. Result is printed along with the
    /// error count from the log.</summary>
    private async Task RunDpiStressTestAsync()
    {
        PopulateSamplePreviewState();
        Refresh();
        Application.DoEvents();
        await Task.Delay(50);

        var dpis = new[] { 144, 120, 96, 168, 144, 96, 120, 168, 96 };
        foreach (var dpi in dpis)
        {
            SendSimulatedDpi(dpi);
            Refresh();
            Application.DoEvents();
        }

        // The 0×0 and 1×1 sizes drive the degenerate-size guards in OnResize, ApplyDpiAndLayout
        // and both paint methods; the last entry restores the design size.
        var sizes = new[] { new Size(0, 0), new Size(1, 1), new Size(10, 10),
            new Size(300, 200), new Size(1400, 900), new Size(DesignWidth, DesignHeight) };
        foreach (var size in sizes)
        {
            ClientSize = size;
            Refresh();
            Application.DoEvents();
        }

        // Minimize/restore while the DPI keeps switching.
        WindowState = FormWindowState.Minimized;
        Application.DoEvents();
        // Sent while minimized, so WndProc records 144 DPI without laying out; the explicit
        // ApplyDpiAndLayout after restoring applies it.
        SendSimulatedDpi(144);
        Application.DoEvents();
        WindowState = FormWindowState.Normal;
        ApplyDpiAndLayout(resizeClientToDesign: true);
        Refresh();
        Application.DoEvents();

        SendSimulatedDpi(96);
        Refresh();
        Application.DoEvents();

        await Task.Delay(50);
        var errors = LauncherLog.ErrorCount;
        Console.WriteLine(errors == 0
            ? "[stress-test] PASS: 0 errors across DPI switches, rapid resizes, 0-size client, and minimize/restore"
            : $"[stress-test] FAIL: {errors} errors logged to {LauncherLog.LogPath}");
        Close();
    }

    /// <summary>Headless capture for release verification: renders the final UI at the
    /// monitor's real DPI (and optionally right after an induced DPI switch), saves a
    /// PNG of the window's client area and exits.</summary>
    private async Task CapturePreviewAndExitAsync(string outPath)
    {
        PopulateSamplePreviewState();
        Refresh();
        Application.DoEvents();
        await Task.Delay(250);

        if (_simulateDpiSwitch is int switchDpi && switchDpi > 0)
        {
            SendSimulatedDpi(switchDpi);
            Refresh();
            Application.DoEvents();
            await Task.Delay(250);
        }
        Refresh();
        Application.DoEvents();

        var origin = PointToScreen(Point.Empty);
        using var bmp = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.CopyFromScreen(origin, Point.Empty, ClientSize, CopyPixelOperation.SourceCopy);
        }

        // The output folder is created first so Save can write to a path whose folder does not
        // exist yet.
        var dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        bmp.Save(outPath, ImageFormat.Png);
        Console.WriteLine($"[preview] saved {outPath} ({ClientSize.Width}x{ClientSize.Height}, CurrentDpi={_currentDpi}, DeviceDpi={DeviceDpi})");
        Close();
    }

    /// <summary>
    /// Progress&lt;T&gt; captures the UI synchronization context when it is created here, so the
    /// engine's progress reports update the labels on the UI thread. The engine is disposed when
    /// the try block ends.
    /// </summary>
    private async Task RunUpdateFlowAsync()
    {
        _ready = false;
        _btnPlay.Enabled = false;
        _btnPlay.Text = "ОБНОВЛЕНИЕ…";

        // Reports are posted to the UI queue and can run after the flow has set its final labels,
        // so once the flow ends they are dropped.
        var finished = false;
        var progress = new Progress<UpdateProgress>(p =>
        {
            if (finished)
                return;
            _lblStage.Text = p.Stage;
            _lblDetail.Text = p.Detail;
            _progressBar.Value = p.Fraction;
        });

        try
        {
            using var engine = new UpdateEngine(_config.MaxConcurrency, null);
            _lblStage.Text = "Проверка манифеста…";
            _lblDetail.Text = _config.ManifestUrl;

            _manifest = await engine.FetchManifestAsync(_config.ManifestUrl, _cts.Token);
            // The Sim part is shown only when the manifest supplies a non-blank SimVersion.
            _lblVersion.Text = string.IsNullOrWhiteSpace(_manifest.SimVersion)
                ? "Версия " + _manifest.Version
                : "Версия " + _manifest.Version + " · Sim " + _manifest.SimVersion;

            _changelog.SetNotes(_manifest.PatchNotes.Count > 0
                ? _manifest.PatchNotes
                : new[] { "Сборка " + _manifest.Version });

            // When a self-update was installed, the new executable is started with --cleanup-old
            // and this instance closes without touching the game files.
            if (await engine.TrySelfUpdateAsync(_manifest, _config.ManifestUrl, _exePath, progress, _cts.Token))
            {
                _lblStage.Text = "Перезапуск лаунчера…";
                _lblDetail.Text = "Запуск новой версии…";
                _progressBar.Value = 1.0;
                Process.Start(new ProcessStartInfo
                {
                    FileName = _exePath,
                    Arguments = "--cleanup-old",
                    UseShellExecute = true,
                });
                Close();
                return;
            }

            var report = await engine.UpdateGameAsync(_manifest, _config.ManifestUrl, _config.InstallDir, progress, _cts.Token, null);
            _ready = true;
            _progressBar.Value = 1.0;
            _lblStage.Text = "Готово · версия " + report.InstalledVersion;
            // The summary differs by case: downloaded-file and byte counts plus skipped files when
            // anything was fetched, otherwise the total file count.
            _lblDetail.Text = report.DownloadedFiles > 0
                ? $"Обновлено файлов: {report.DownloadedFiles} ({UpdateEngine.FormatBytes(report.DownloadedBytes)}), без изменений: {report.SkippedFiles}"
                : $"Все {report.TotalFiles} файлов актуальны.";
            _btnPlay.Text = "ИГРАТЬ";
            _btnPlay.Enabled = true;

            if (_autoLaunch)
            {
                LaunchGame();
            }
        }
        catch (OperationCanceledException)
        {
            // Form closing.
        }
        catch (Exception ex)
        {
            LauncherLog.Error("RunUpdateFlowAsync", ex);
            _lblStage.Text = "Ошибка обновления";
            _lblDetail.Text = FriendlyUpdateError(ex) + "  ·  нажмите «Повторить».";
            _changelog.SetNotes(["Обновление не удалось.", "Проверьте интернет и нажмите «Повторить» под полосой прогресса."]);
            _btnPlay.Text = "ПОВТОРИТЬ";
            _btnPlay.Enabled = true;
        }
        finally
        {
            finished = true;
        }
    }

    /// <summary>
    /// A click before a successful update restarts the update flow as fire-and-forget; while that
    /// flow runs the button is disabled, so it cannot start twice from clicks.
    /// </summary>
    private void OnPlayClicked()
    {
        if (!_ready)
        {
            _ = RunUpdateFlowAsync();
            return;
        }
        LaunchGame();
    }

    private static string FriendlyUpdateError(Exception ex)
    {
        // Walks from the outer exception inward, and at each level checks connectivity, then
        // timeout, then server-sync, then corruption; the first match at the shallowest level
        // wins. Example: a wrapper whose inner exception is an HttpRequestException gets the
        // "server unavailable" hint.
        for (Exception? inner = ex; inner is not null; inner = inner.InnerException)
        {
            var msg = inner.Message ?? "";
            if (inner is System.Net.Http.HttpRequestException
                || inner is System.Net.Sockets.SocketException
                || msg.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("actively refused", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Подключение не установлено", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("No connection could be made", StringComparison.OrdinalIgnoreCase))
            {
                return "Сервер обновлений недоступен. Проверьте интернет или попробуйте позже.";
            }

            if (inner is TimeoutException || msg.Contains("timed out", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            {
                return "Сервер обновлений не ответил вовремя. Нажмите «Повторить».";
            }

            if (msg.Contains("несовпадения контрольной суммы на сервере", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("недавно не удалось", StringComparison.OrdinalIgnoreCase))
            {
                return "Сервер обновлений ещё синхронизируется. Подождите 1–2 минуты и нажмите «Повторить».";
            }

            if (inner is InvalidDataException || msg.Contains("манифест", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("checksum", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Контрольная сумма", StringComparison.OrdinalIgnoreCase)
                || msg.Contains("Размер не совпал", StringComparison.OrdinalIgnoreCase))
            {
                return "Файл обновления повреждён или не совпал с манифестом. Подождите минуту и нажмите «Повторить».";
            }
        }

        return "Не удалось обновить игру. Нажмите «Повторить» или перезапустите лаунчер.";
    }

    private void LaunchGame()
    {
        // Uses the exe name from the manifest's Windows section when present, otherwise a built-in
        // default name, resolved inside the install folder.
        var exeName = _manifest?.Windows?.Exe ?? "BylinnayaSecha.exe";
        var gamePath = Path.Combine(_config.InstallDir, exeName);

        if (!File.Exists(gamePath))
        {
            MessageBox.Show("Файл игры не найден:\n" + gamePath,
                "Былинная сеча", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The launcher's own path is passed in quotes so paths containing spaces stay one
        // argument; the launcher closes right after starting the game.
        var gameArgs = "--launched-by-launcher --launcher-path \"" + _exePath + "\"";
        Process.Start(new ProcessStartInfo
        {
            FileName = gamePath,
            WorkingDirectory = _config.InstallDir,
            Arguments = gameArgs,
            UseShellExecute = true,
        });
        Close();
    }

    /// <summary>
    /// Field order matches the Win32 RECT, and a C# struct has sequential layout by default, so it
    /// can be marshalled to and from the message's lParam.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
