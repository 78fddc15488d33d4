/*
 * Mirrors one phone in a window. The left stage holds the video, a single reusable card and a
 * toast, and a narrow button bar sits on the right. ConnectionManager and MicManager raise status,
 * session and mic events on their own threads, and every handler posts the work to the UI thread.
 * There AttachSession and DetachSession swap the current _session and its TextInjector, and all
 * pointer, key, text and drop input goes out through Send. Incoming frames are coalesced so that
 * at most one render post waits at a time, and a new picture size refits the window. Flags such as
 * _diagnosticsShown and _micCardShown decide which card owns the stage, and settings are saved
 * from menu actions, on menu close and during the deferred close.
 */
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZenbeLix.Core;
using Path = System.IO.Path;

namespace ZenbeLix.Ui;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Width of the side bar in device-independent units. It is added to the picture width when the
    /// window is sized and subtracted from the client width when the picture area is measured, and
    /// BarWidth - 24 = 24 gives the width of the divider and of the mic level strip.
    /// </summary>
    private const double BarWidth = 48;
    /// <summary>
    /// Used only before any frame has arrived, to size the window for a portrait picture.
    /// FitToPicture replaces it with the real aspect once the first picture arrives.
    /// </summary>
    private const double DefaultAspect = 720.0 / 1560.0; // ответ на предпочитаемые 720×1560

    private readonly Settings _settings;
    private readonly ConnectionManager _manager;

    private readonly VideoView _video;
    private readonly Panel _stage;
    private readonly Border _card;
    private readonly Border _toast;
    private readonly TextBlock _toastText;
    private readonly DispatcherTimer _toastTimer;
    private readonly DispatcherTimer _watchTimer;
    private readonly DispatcherTimer _snapTimer;
    private readonly IconButton _backButton;
    private readonly IconButton _homeButton;
    private readonly IconButton _recentsButton;
    private readonly IconButton _shotButton;
    private readonly IconButton _screenButton;
    private readonly IconButton _gearButton;
    private readonly IconButton _micButton;
    private readonly Border _micLevel;
    private readonly Border _micLevelHost;
    private readonly DispatcherTimer _micTimer;
    private readonly MicManager _mic;
    private readonly Ellipse _dot;
    private readonly Border _dotHost;
    /// <summary>
    /// Every host key whose down event went to the phone, with the Android code, meta state and
    /// repeat count that were sent. Key-up reuses the stored code and meta, so releasing Shift
    /// first does not change what the phone sees, and ReleaseAllKeys drains this map when the
    /// window loses focus.
    /// </summary>
    private readonly Dictionary<Key, (int AndroidKey, int Meta, int Repeat)> _keysDown = new();
    private readonly bool _isMac = OperatingSystem.IsMacOS();

    private ScrcpySession? _session;
    private TextInjector? _injector;
    /// <summary>
    /// Last link status received. The constructor applies this Starting value, which shows the
    /// searching card before the manager reports anything.
    /// </summary>
    private LinkStatus _status = new(LinkPhase.Starting, null, false, null, false, PhoneHint.None);
    /// <summary>
    /// Either 0 or 1, swapped atomically by the frame callback. A value of 1 means a ShowNewFrame
    /// post is already queued, so further frames do not queue more.
    /// </summary>
    private int _framePending;
    /// <summary>
    /// Picture size the window was last fitted to. When a frame arrives in a different size, for
    /// example after the phone rotates, the window refits once for that size.
    /// </summary>
    private PixelSize _fittedFor;

    /// <summary>
    /// Touch state for the left button. _pinch adds a second finger mirrored through the picture
    /// centre, and _lastX/_lastY hold the last phone coordinates sent, which the up event reuses.
    /// </summary>
    private bool _fingerDown;
    private bool _pinch;
    private bool _rightDown;
    private bool _middleDown;
    private int _lastX, _lastY;
    /// <summary>
    /// Tick of the last move sent, used to drop moves that arrive less than 7 ms apart.
    /// </summary>
    private long _lastMoveTicks;

    /// <summary>
    /// Whether the phone display has been told to switch off. It is reset for each session and
    /// turned back on when the window closes.
    /// </summary>
    private bool _phoneDisplayOff;
    private bool _diagnosticsShown;
    /// <summary>
    /// Set when every diagnostic check passed. A passing diagnostics card then stays open when
    /// frames arrive, while a failing one is hidden.
    /// </summary>
    private bool _diagnosticsAllGood;
    /// <summary>
    /// Once set by the card button, the no-device card shows the step list instead of the detail
    /// text. Nothing in this class clears it again.
    /// </summary>
    private bool _howShown;
    /// <summary>
    /// Consecutive one-second watch ticks with a black picture. _blackToastShown keeps the
    /// black-picture toast from repeating until a non-black picture resets both.
    /// </summary>
    private int _blackSeconds;
    private bool _blackToastShown;
    /// <summary>
    /// Makes the input-refused toast appear at most once for the life of the window, across
    /// sessions.
    /// </summary>
    private bool _inputRefusedShown;
    /// <summary>
    /// The first Closing event cancels the close and starts the async shutdown. The Close() at its
    /// end arrives with this flag set and goes through.
    /// </summary>
    private bool _closingDone;
    /// <summary>
    /// True while the window resizes itself and for 350 ms after. During that time the Resized
    /// handler does not start a snap, so programmatic resizes do not trigger another resize.
    /// </summary>
    private bool _fitting;
    /// <summary>
    /// Long side of the picture area in device-independent units. It starts from the saved
    /// WindowHeight, follows user resizes through SnapToPicture, and is saved back on close.
    /// </summary>
    private double _longSide;
    /// <summary>
    /// Volatile because ConnectionManager reads it through a getter, possibly off the UI thread. It
    /// stays 1600 until OnOpened measures the screen.
    /// </summary>
    private volatile int _preferredMaxSize = 1600;
    private MicState _micState = new(MicPhase.Off, null, null, false, null);
    private bool _micCardShown;
    private bool _micInstalling;
    private bool _micOnToastShown;

    public MainWindow(Settings settings, Adb adb)
    {
        _settings = settings;
        // The manager receives a getter rather than a value, so a size computed later in OnOpened
        // applies to the sessions it starts afterwards.
        _manager = new ConnectionManager(adb, settings, () => _preferredMaxSize);
        _mic = new MicManager(adb, settings);
        Title = "ZenbeLix";
        Background = Palette.Window;
        MinWidth = 240;
        MinHeight = 320;
        Topmost = settings.AlwaysOnTop;

        // A missing or unreadable icon asset is only logged, and the window still opens.
        try
        {
            string icon = OperatingSystem.IsWindows() ? "galvinex.ico" : "galvinex.png";
            using var stream = AssetLoader.Open(new Uri($"avares://ZenbeLix/Assets/{icon}"));
            Icon = new WindowIcon(stream);
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Значок окна не загружен: ", "Window icon not loaded: ") + e.Message);
        }

        _video = new VideoView();

        _backButton = new IconButton(Icons.Back, Strings.TipBack);
        // Back is sent as the BackOrScreenOn message rather than a plain Back keycode.
        _backButton.Click += () => PressBack();
        _homeButton = new IconButton(Icons.Home, Strings.TipHome);
        _homeButton.Click += () => PressKey((int)AndroidKey.Home);
        _recentsButton = new IconButton(Icons.Recents, Strings.TipRecents);
        _recentsButton.Click += () => PressKey((int)AndroidKey.AppSwitch);
        _screenButton = new IconButton(Icons.Phone, Strings.TipScreenOff);
        _screenButton.Click += TogglePhoneDisplay;
        _shotButton = new IconButton(Icons.Camera, Strings.TipShot);
        _shotButton.Click += TakeScreenshot;
        _gearButton = new IconButton(Icons.Gear, Strings.TipSettings);
        _gearButton.Click += OpenMenu;
        _micButton = new IconButton(Icons.MicOff, Strings.TipMicOn);
        _micButton.Click += ToggleMic;

        // Полоска-индикатор под кнопкой микрофона: длина следует за голосом на телефоне.
        _micLevelHost = new Border
        {
            Width = BarWidth - 24, Height = 3,
            Background = Palette.BarLine, CornerRadius = new CornerRadius(1.5),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, -3, 0, 0),
            IsVisible = false,
            Child = _micLevel = new Border
            {
                Height = 3, Width = 0, Background = Palette.Accent,
                CornerRadius = new CornerRadius(1.5), HorizontalAlignment = HorizontalAlignment.Left,
            },
        };
        // Polls the mic level ten times a second. ApplyMicState starts this timer only in the On
        // phase and stops it otherwise.
        _micTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // MicManager can raise these events off the UI thread, so each one is posted before it
        // touches controls.
        _mic.StateChanged += state => Dispatcher.UIThread.Post(() => ApplyMicState(state));
        _mic.SilenceDetected += () => Dispatcher.UIThread.Post(() => ShowToast(Strings.ToastMicSilent, 10));
        _micTimer.Tick += (_, _) => ShowMicLevel();

        _dot = new Ellipse { Width = 10, Height = 10, Fill = Palette.Wait };
        _dotHost = new Border
        {
            Width = 40, Height = 28, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = _dot,
        };
        // Marks the press handled so it goes no further up the tree, then opens or closes
        // diagnostics.
        _dotHost.PointerPressed += (_, e) => { e.Handled = true; ToggleDiagnostics(); };

        var top = new StackPanel { Spacing = 4, Margin = new Thickness(0, 8, 0, 0) };
        top.Children.Add(_backButton);
        top.Children.Add(_homeButton);
        top.Children.Add(_recentsButton);
        top.Children.Add(new Border { Height = 1, Width = BarWidth - 24, Background = Palette.BarLine, Margin = new Thickness(0, 6) });
        top.Children.Add(_screenButton);
        top.Children.Add(_shotButton);
        top.Children.Add(_micButton);
        top.Children.Add(_micLevelHost);

        var bottom = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 8), VerticalAlignment = VerticalAlignment.Bottom };
        bottom.Children.Add(_dotHost);
        bottom.Children.Add(_gearButton);

        // A plain Panel stacks both groups in one cell. The top group sits at the top and the
        // bottom group is bottom-aligned, so the dot and gear stay at the foot of the bar at any
        // height.
        var barStack = new Panel();
        barStack.Children.Add(top);
        barStack.Children.Add(bottom);

        var bar = new Border
        {
            Width = BarWidth,
            Background = Palette.Bar,
            BorderBrush = Palette.BarLine,
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = barStack,
        };

        // The only card. ShowCard swaps its Child for every message, and HideCard empties it.
        _card = new Border
        {
            IsVisible = false,
            Background = Palette.Card,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, 20),
            Margin = new Thickness(16),
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        _toastText = new TextBlock
        {
            Foreground = Palette.Text,
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        };
        // Not hit-testable, so a toast over the picture does not swallow clicks meant for the
        // phone.
        _toast = new Border
        {
            Child = _toastText,
            IsVisible = false,
            IsHitTestVisible = false,
            Background = Palette.Card,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 8),
            Margin = new Thickness(14, 0, 14, 18),
            MaxWidth = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // 3.5 s is only the starting interval. ShowToast sets the interval again for each toast.
        _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); _toast.IsVisible = false; };
        _watchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _watchTimer.Tick += (_, _) => WatchPicture();

        // Debounces user resizing. Each Resized event restarts this timer, so SnapToPicture runs
        // once, 250 ms after the last change.
        _snapTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _snapTimer.Tick += (_, _) => { _snapTimer.Stop(); SnapToPicture(); };

        // Children are drawn in order: video, then card, then toast, so a toast appears above a
        // card.
        _stage = new Panel { Background = Palette.Window };
        _stage.Children.Add(_video);
        _stage.Children.Add(_card);
        _stage.Children.Add(_toast);

        // The stage takes all remaining width and the bar keeps its fixed BarWidth.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(_stage, 0);
        Grid.SetColumn(bar, 1);
        grid.Children.Add(_stage);
        grid.Children.Add(bar);
        Content = grid;

        // Ввод.
        _stage.PointerPressed += OnPointerPressed;
        // Pointer handlers sit on the stage rather than on the video, and touches capture the
        // stage, so a drag that leaves the picture keeps delivering moves and releases.
        _stage.PointerMoved += OnPointerMoved;
        _stage.PointerReleased += OnPointerReleased;
        // Losing capture, for example to another window, sends the finger up so the phone is not
        // left with a stuck touch.
        _stage.PointerCaptureLost += (_, _) => ReleaseFinger();
        _stage.PointerWheelChanged += OnPointerWheel;

        // Tunnel routing lets the window see keys and text before the focused control does.
        // Handlers mark as handled only what they send to the phone.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, OnKeyUpTunnel, RoutingStrategies.Tunnel);
        AddHandler(TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
        // Key-ups that happen after the window loses focus never arrive here, so every held key
        // and any finger is released as soon as the window deactivates.
        Deactivated += (_, _) => ReleaseAllKeys();

        // Перетаскивание файла: отправляем его на телефон.
        DragDrop.SetAllowDrop(_stage, true);
        // Direct plus Bubble catches drops aimed at the stage itself and drops on its children,
        // the video and the card.
        _stage.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        _stage.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Связь.
        _manager.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyStatus(status));
        // Left unposted on purpose: OnSessionStarted subscribes to the session's events on the
        // raising thread and posts only the UI work.
        _manager.SessionStarted += OnSessionStarted;
        _manager.SessionEnded += session => Dispatcher.UIThread.Post(() => DetachSession(session));

        Opened += OnOpened;
        Closing += OnClosing;
        // Only user resizes with a picture on screen restart the snap timer. The window's own
        // resizes are filtered out by _fitting.
        Resized += (_, _) => { if (!_fitting && _video.HasPicture) { _snapTimer.Stop(); _snapTimer.Start(); } };
        // Size and position come first, then the initial Starting status puts the searching card
        // up before the window opens.
        ApplyInitialSize();
        ApplyStatus(_status);
    }

    /// <summary>
    /// Usable area in device-independent units: the working area divided by the screen scaling,
    /// minus 24 across and 64 down. For example, 1920×1040 pixels at scaling 1.25 gives 1512×768.
    /// With no screen known, the fallback is 1200×760 at scaling 1.
    /// </summary>
    private (double W, double H, double Scale) ScreenLimits()
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return (1200, 760, 1);
        double s = screen.Scaling <= 0 ? 1 : screen.Scaling;
        return (screen.WorkingArea.Width / s - 24, screen.WorkingArea.Height / s - 64, s);
    }

    /// <summary>
    /// Sizes the window for a portrait phone before any frame arrives. With no saved height and a
    /// 768 limit, _longSide is Clamp(860, 320, 768) = 768 and the width is 768 × 720/1560 + 48 ≈
    /// 402.
    /// </summary>
    private void ApplyInitialSize()
    {
        var (maxW, maxH, _) = ScreenLimits();
        _longSide = Math.Clamp(_settings.WindowHeight ?? 860, 320, Math.Max(320, maxH));
        double height = Math.Min(_longSide, maxH);
        double width = Math.Min(height * DefaultAspect + BarWidth, maxW);
        Width = width;
        Height = height;

        // The saved position is reused only when it still lands on an attached screen. Otherwise,
        // for example after a monitor is removed, the window is centred.
        if (_settings.WindowX is { } x && _settings.WindowY is { } y && IsOnAnyScreen(new(x, y)))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint(x, y);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    private bool IsOnAnyScreen(PixelPoint point)
    {
        try
        {
            // Tests a point 40 pixels right and 10 down from the saved corner, so a window whose
            // corner sits just off the edge of a screen is not counted as visible. Any failure
            // while reading the screens counts as off-screen.
            return Screens.All.Any(s => s.WorkingArea.Contains(new PixelPoint(point.X + 40, point.Y + 10)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps _longSide as the picture's long side across orientations. With maxW 1512 and maxH 768,
    /// a 1080×2400 picture (aspect 0.45) gets height 768 and width 345.6, giving a 394×768 window.
    /// At 2400×1080 it gets width 768 and height 345.6, giving 816×346. Maximized and full-screen
    /// windows are left alone.
    /// </summary>
    private void FitToPicture(PixelSize picture)
    {
        if (picture.Width <= 0 || picture.Height <= 0 || WindowState != WindowState.Normal) return;
        var (maxW, maxH, _) = ScreenLimits();
        double aspect = (double)picture.Width / picture.Height;

        double height, width;
        if (aspect <= 1)
        {
            height = Math.Min(_longSide, maxH);
            width = height * aspect;
            // A portrait picture that is too wide even at full height is narrowed to the available
            // width, and its height follows from the aspect.
            if (width + BarWidth > maxW)
            {
                width = maxW - BarWidth;
                height = width / aspect;
            }
        }
        else
        {
            width = Math.Min(_longSide, maxW - BarWidth);
            height = width / aspect;
            // A landscape picture that is too tall is capped at maxH, and its width follows from
            // the aspect.
            if (height > maxH)
            {
                height = maxH;
                width = height * aspect;
            }
        }

        SetClientSize(Math.Round(width + BarWidth), Math.Round(height));
        // Records the size just fitted, so ShowNewFrame refits only when the picture size changes
        // again.
        _fittedFor = picture;
    }

    /// <summary>
    /// Sets the window size, including the bar, under the _fitting guard. The guard clears 350 ms
    /// later through a one-shot timer, which outlasts the Resized events this resize produces.
    /// </summary>
    private void SetClientSize(double width, double height)
    {
        _fitting = true;
        try
        {
            Width = width;
            Height = height;
            KeepOnScreen(width, height);
        }
        finally
        {
            DispatcherTimer.RunOnce(() => _fitting = false, TimeSpan.FromMilliseconds(350));
        }
    }

    /// <summary>
    /// Pulls the window back left or up when the new size would cross the working area. Sizes are
    /// converted to pixels with the scaling, and 40 units are added to the height. The right edge
    /// keeps an 8-pixel gap, and Math.Max stops the window from moving past the area's left or top
    /// edge.
    /// </summary>
    private void KeepOnScreen(double width, double height)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        double s = screen.Scaling <= 0 ? 1 : screen.Scaling;
        PixelRect wa = screen.WorkingArea;
        int right = Position.X + (int)(width * s);
        int bottom = Position.Y + (int)((height + 40) * s);
        int x = Position.X, y = Position.Y;
        if (right > wa.Right) x = Math.Max(wa.X, wa.Right - (int)(width * s) - 8);
        if (bottom > wa.Bottom) y = Math.Max(wa.Y, wa.Bottom - (int)((height + 40) * s));
        if (x != Position.X || y != Position.Y) Position = new PixelPoint(x, y);
    }

    /// <summary>
    /// After the user resizes, shrinks the window around the letterboxed picture so no bands
    /// remain. _longSide follows the user's size even when nothing moves. A fit under 120 units on
    /// either side, or a difference under 1.5 units on both sides, leaves the window alone so that
    /// rounding cannot loop.
    /// </summary>
    private void SnapToPicture()
    {
        if (!_video.HasPicture || WindowState != WindowState.Normal) return;
        var picture = _video.PictureSize;
        var client = new Size(Math.Max(1, ClientSize.Width - BarWidth), Math.Max(1, ClientSize.Height));
        var fit = VideoView.Fit(client, picture.Width, picture.Height);
        if (fit.Width < 120 || fit.Height < 120) return;

        _longSide = Math.Max(fit.Width, fit.Height);
        if (Math.Abs(fit.Width - client.Width) < 1.5 && Math.Abs(fit.Height - client.Height) < 1.5) return;
        SetClientSize(Math.Round(fit.Width + BarWidth), Math.Round(fit.Height));
    }

    /// <summary>
    /// Предлагает scrcpy наибольшую сторону картинки по высоте экрана: 95% от неё,
    /// кратно 8, в пределах 1024–2400.
    /// </summary>
    private void UpdatePreferredMaxSize()
    {
        // Uses the screen's height in pixels, with a floor of 1080. Examples: 1080 gives 1026,
        // rounded up to 1032. 2160 gives 2052, rounded up to 2056. 1440 gives 1368, which is
        // already a multiple of 8.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) return;
        int phone = (int)(Math.Max(screen.Bounds.Height, 1080) * 0.95);
        _preferredMaxSize = Math.Clamp((phone + 7) & ~7, 1024, 2400);
    }

    /// <summary>
    /// Runs in this order: size the stream for this screen, focus the video for key input, start
    /// the black-picture watch, then start connecting. The restore runs on the thread pool, and
    /// only when earlier mic defaults were recorded.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e)
    {
        UpdatePreferredMaxSize();
        _video.Focus();
        _watchTimer.Start();
        _manager.Start();
        if (_settings.MicPreviousDefaults is not null) Task.Run(_mic.RestoreDefault);
    }

    /// <summary>
    /// An async void handler. The first call cancels the close, saves the position and long side,
    /// hides the window, and waits for the mic and the connection to stop. It then calls Close()
    /// again, which passes the _closingDone check. Any shutdown error is logged and the window
    /// still closes.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_closingDone) return;
        e.Cancel = true;
        _closingDone = true;
        try
        {
            _settings.WindowX = Position.X;
            _settings.WindowY = Position.Y;
            _settings.WindowHeight = _longSide;
            _settings.Save(AppPaths.SettingsFile);

            Hide();
            // Sent before the manager stops, while the session can still deliver it, so the phone
            // is not left with its display off.
            if (_phoneDisplayOff) _session?.Send(ControlMsg.SetDisplayPower(true));
            await _mic.StopAsync();
            await _manager.StopAsync();
        }
        catch (Exception ex)
        {
            Log.Error(Lang.T("Ошибка при закрытии", "Error while closing"), ex);
        }
        Close();
    }

    /// <summary>
    /// Runs on whatever thread raises SessionStarted. Events are wired before the attach is posted,
    /// so frames may arrive before _session is set. ShowNewFrame then drops them, but it has
    /// already cleared _framePending, so the next frame posts again.
    /// </summary>
    private void OnSessionStarted(ScrcpySession session)
    {
        session.FrameReady += () =>
        {
            // Only the callback that turns 0 into 1 posts at Render priority. Frames that arrive
            // while that post is queued only overwrite the latest picture, which the single post
            // then shows.
            if (Interlocked.Exchange(ref _framePending, 1) == 0)
                Dispatcher.UIThread.Post(ShowNewFrame, DispatcherPriority.Render);
        };
        // The session object travels with the text, so OnPhoneClipboard can ignore text from a
        // session that has since been replaced.
        session.ClipboardReceived += text => Dispatcher.UIThread.Post(() => OnPhoneClipboard(session, text));
        session.AudioFailed += text => Dispatcher.UIThread.Post(() => ShowToast(text, 8));
        // Через интернет — своё пояснение про качество и звук.
        if (Tailnet.IsTailnetAddress(session.Serial))
        {
            // simpler is true when quality is anything but "high". Audio on and simpler picks
            // ToastInternetNoSound, audio on and high picks ToastInternetOnlyNoSound, audio off and
            // simpler picks ToastInternet, and audio off with high shows nothing.
            bool simpler = _settings.Quality != "high";
            string? note = _settings.PhoneAudio ? simpler ? Strings.ToastInternetNoSound : Strings.ToastInternetOnlyNoSound
                : simpler ? Strings.ToastInternet : null;
            if (note is not null) Dispatcher.UIThread.Post(() => ShowToast(note, 8));
        }
        else
        {
            // Сначала причина на самом телефоне, затем — на компьютере.
            if (session.AudioProblem is { } problem)
                Dispatcher.UIThread.Post(() => ShowToast(problem, 8));
            else if (_settings.PhoneAudio && !session.AudioRequested
                     && _manager.ComputerAudioProblem is { } computer)
                Dispatcher.UIThread.Post(() => ShowToast(Strings.ToastAudioOff + computer, 8));
        }
        // Shown once per window, not once per session, because _inputRefusedShown is never reset.
        session.InputRefused += () => Dispatcher.UIThread.Post(() =>
        {
            if (_inputRefusedShown) return;
            _inputRefusedShown = true;
            ShowToast(Strings.ToastInputRefused, 12);
        });
        // The mic route learns the phone serial before the UI attach, so mic work can target the
        // new phone straight away.
        _mic.SetPhone(session.Serial);
        Dispatcher.UIThread.Post(() => AttachSession(session));
    }

    /// <summary>
    /// Makes the session current for all input. The old injector is disposed and a new one is bound
    /// to this session and to the computer clipboard reader. Held keys, the finger flag and the
    /// black-picture count are cleared so nothing carries over from the previous session.
    /// </summary>
    private void AttachSession(ScrcpySession session)
    {
        _session = session;
        _injector?.Dispose();
        _injector = new TextInjector(session, ReadComputerClipboardAsync);
        _keysDown.Clear();
        _fingerDown = false;
        _blackSeconds = 0;
        _blackToastShown = false;
        // Помнили, что экран телефона погашен, — гасим снова, не дожидаясь касания.
        _phoneDisplayOff = false;
        if (_settings.TurnScreenOff)
        {
            _phoneDisplayOff = true;
            session.Send(ControlMsg.SetDisplayPower(false));
        }
        RefreshScreenButton();
        Title = string.IsNullOrEmpty(session.DeviceName) ? "ZenbeLix" : $"{session.DeviceName} · ZenbeLix";
        // An open diagnostics card is rebuilt so its session and video lines reflect the new
        // session.
        if (_diagnosticsShown) ShowDiagnostics();
    }

    /// <summary>
    /// Undoes AttachSession and blanks the video. The reference check makes a late end from an
    /// already replaced session do nothing, so the session that took its place stays attached.
    /// </summary>
    private void DetachSession(ScrcpySession session)
    {
        if (!ReferenceEquals(_session, session)) return;
        _injector?.Dispose();
        _injector = null;
        _session = null;
        _mic.SetPhone(null);
        _keysDown.Clear();
        _fingerDown = false;
        _phoneDisplayOff = false;
        RefreshScreenButton();
        _video.Clear();
        Title = "ZenbeLix";
        // Открытую диагностику обновляем.
        if (_diagnosticsShown) ShowDiagnostics();
    }

    /// <summary>
    /// Clears the pending flag first, so a frame that arrives while this update runs queues one
    /// more post instead of being lost. A false result from Update means nothing new to draw.
    /// </summary>
    private void ShowNewFrame()
    {
        Interlocked.Exchange(ref _framePending, 0);
        var session = _session;
        if (session is null) return;
        if (!_video.Update(session.Frames)) return;

        // The first frame, and each change of size such as a rotation, refits the window.
        if (_video.PictureSize != _fittedFor) FitToPicture(_video.PictureSize);
        // Картинка пришла — карточку прячем; карточку микрофона и удачную диагностику оставляем.
        if (_card.IsVisible && !_micCardShown && (!_diagnosticsShown || !_diagnosticsAllGood)) HideCard();
    }

    /// <summary>
    /// Runs on the UI thread for every status. The dot colour and tooltip always update. An open
    /// diagnostics card is refreshed instead of being replaced by a status card. Streaming has no
    /// case, so the card stays until the first frame hides it.
    /// </summary>
    private void ApplyStatus(LinkStatus status)
    {
        _status = status;
        _dot.Fill = status.Phase switch
        {
            LinkPhase.Streaming => Palette.Good,
            LinkPhase.Failed or LinkPhase.ToolsMissing => Palette.Bad,
            _ => Palette.Wait,
        };
        ToolTip.SetTip(_dotHost, DotTip(status));

        // Если открыта диагностика — обновляем её, а карточку сеанса не показываем поверх.
        if (_diagnosticsShown) { ShowDiagnostics(); return; }

        // Connecting only shows a card while no picture is on screen. The Offline, Failed and
        // ToolsMissing cards include a retry button.
        switch (status.Phase)
        {
            case LinkPhase.Starting:
                ShowCard(Icons.Phone, Strings.CardSearching);
                break;
            case LinkPhase.NoDevice:
                ShowNoDevice();
                break;
            case LinkPhase.Unauthorized:
                ShowCard(Icons.Hand, Strings.CardUnauthorized, Strings.CardUnauthorizedDetail);
                break;
            case LinkPhase.Offline:
                // По сети — свой текст; при адресе через интернет — отдельное пояснение.
                if (status.ViaWifi) ShowCard(Icons.Cable, Strings.CardOfflineWifi, _settings.TailnetAddress is null ? Strings.CardOfflineWifiDetail : Strings.CardOfflineInternetDetail, Strings.CardRetry, _manager.RetryNow);
                else ShowCard(Icons.Cable, Strings.CardOffline, Strings.CardOfflineDetail, Strings.CardRetry, _manager.RetryNow);
                // The Wi-Fi offline detail depends on whether a TailnetAddress is saved.
                break;
            case LinkPhase.Connecting:
                if (!_video.HasPicture) ShowCard(Icons.Phone, Strings.CardConnecting, status.DeviceName);
                break;
            case LinkPhase.Reconnecting:
                ShowCard(Icons.Cable, Strings.CardReconnecting);
                break;
            case LinkPhase.Failed:
                ShowCard(Icons.Warning, Strings.CardFailed, status.Detail, Strings.CardRetry, _manager.RetryNow);
                break;
            case LinkPhase.ToolsMissing:
                // Чаще всего — карантин Mac: файлы из скачанного архива помечены, и система
                // не пускает их запускаться. Это видно по самой ошибке — показываем её словами
                // и даём команду одним нажатием.
                if (AppPaths.MacBundlePath is { } bundle && status.Detail is not null
                    && ConnectionManager.IsStartProblem(status.Detail))
                {
                    // Taken only when the app runs from a macOS bundle and the manager recognises
                    // the detail as a start problem. The button copies the xattr command with the
                    // bundle path in quotes.
                    ShowCard(Icons.Warning, Strings.CardMacBlocked, Strings.CardMacBlockedDetail,
                        Strings.CardCopyCommand, () => CopyCommand($"xattr -cr \"{bundle}\""));
                }
                else ShowCard(Icons.Warning, Strings.CardTools, status.Detail, Strings.CardRetry, _manager.RetryNow);
                break;
        }
    }

    /// <summary>
    /// The tooltip for the status dot. While streaming, it names the route (internet, then Wi-Fi,
    /// otherwise cable) and appends ": name" when the device name is known. Phases without a case
    /// of their own, such as Starting, Connecting and Reconnecting, share the connecting text.
    /// </summary>
    private static string DotTip(LinkStatus status) => status.Phase switch
    {
        LinkPhase.Streaming => (status.ViaInternet ? Strings.DotInternet : status.ViaWifi ? Strings.DotWifi : Strings.DotCable)
            + (status.DeviceName is null ? "" : $": {status.DeviceName}"),
        LinkPhase.NoDevice => Strings.DotNoDevice,
        LinkPhase.Unauthorized => Strings.DotUnauthorized,
        LinkPhase.Offline => Strings.DotOffline,
        LinkPhase.Failed => Strings.DotFailed,
        LinkPhase.ToolsMissing => Strings.DotToolsMissing,
        _ => Strings.DotConnecting,
    };

    /// <summary>
    /// Builds fresh content for the single card on each call and shows it. It clears _micCardShown,
    /// so a caller that shows a mic card must set the flag again afterwards. A button appears only
    /// when both its text and its action are given. The detail is skipped when blank, and extra
    /// goes between the detail and the button.
    /// </summary>
    private void ShowCard(Geometry icon, string title, string? detail = null, string? button = null, Action? onClick = null, Control? extra = null)
    {
        _micCardShown = false;
        var stack = new StackPanel { Spacing = 10 };
        // The icon keeps a 24×24 layout box but draws 1.7 times larger through the render
        // transform. Its margins leave room for the enlarged drawing.
        stack.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = icon, Stroke = Palette.Accent, StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
            Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Center,
            RenderTransform = new ScaleTransform(1.7, 1.7),
            Margin = new Thickness(0, 10, 0, 12),
        });
        stack.Children.Add(new TextBlock
        {
            Text = title, FontSize = 16, FontWeight = FontWeight.SemiBold, Foreground = Palette.Text,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        });
        if (!string.IsNullOrWhiteSpace(detail))
        {
            stack.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 12.5, Foreground = Palette.TextDim,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            });
        }
        if (extra is not null) stack.Children.Add(extra);
        if (button is not null && onClick is not null)
        {
            var b = new PillButton(button, primary: true) { Margin = new Thickness(0, 6, 0, 0) };
            b.Click += onClick;
            stack.Children.Add(b);
        }
        _card.Child = stack;
        _card.IsVisible = true;
    }

    /// <summary>
    /// Hiding the card also ends diagnostics mode and mic-card mode, so later statuses and frames
    /// manage the card normally again.
    /// </summary>
    private void HideCard()
    {
        _card.IsVisible = false;
        _card.Child = null;
        _diagnosticsShown = false;
        _micCardShown = false;
    }

    /// <summary>
    /// An async void handler, so any clipboard failure is caught and logged here. The toast appears
    /// only when a clipboard exists.
    /// </summary>
    private async void CopyCommand(string command)
    {
        try
        {
            if (await SetComputerClipboardAsync(command)) ShowToast(Strings.ToastCommandCopied);
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Буфер обмена недоступен: ", "Clipboard not available: ") + e.Message);
        }
    }

    /// <summary>
    /// The card has two states. At first it shows the detail and a button. The button sets
    /// _howShown and rebuilds the card as a step list with no detail or button. When a phone hint
    /// is remembered, the remembered-phone steps and button text replace the generic ones.
    /// </summary>
    private void ShowNoDevice()
    {
        bool remembered = _status.Hint != PhoneHint.None;
        bool onCable = _status.Hint == PhoneHint.SamsungOnCable;
        Control? steps = null;
        if (_howShown)
        {
            var list = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 0) };
            foreach (string step in remembered ? Strings.SamsungSteps : Strings.HowSteps)
            {
                list.Children.Add(new TextBlock
                {
                    Text = step, FontSize = 12.5, Foreground = Palette.Text,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            steps = list;
        }

        // Precedence: the on-cable hint, then internet, then Wi-Fi, then cable. A remembered hint
        // that is not the on-cable one adds an extra line to the chosen text.
        string detail = onCable ? Strings.CardSamsungOnCableDetail
            : (_status.ViaInternet ? Strings.CardNoDeviceInternetDetail
            : _status.ViaWifi ? Strings.CardNoDeviceWifiDetail : Strings.CardNoDeviceDetail);
        if (!onCable && remembered) detail += "\n" + Strings.CardSamsungRememberedDetail;
        ShowCard(onCable ? Icons.Warning : Icons.Cable,
            onCable ? Strings.CardSamsungOnCable : Strings.CardNoDevice,
            _howShown ? null : detail,
            _howShown ? null : (remembered ? Strings.CardSamsungButton : Strings.CardHowButton),
            () => { _howShown = true; ShowNoDevice(); },
            steps);
    }

    /// <summary>Клик по точке: результат диагностики показан — сворачиваем; иначе — показываем подробно.</summary>
    private void ToggleDiagnostics()
    {
        // Closing restores the normal card for the current status. If the link is streaming with a
        // picture, the card ends hidden.
        if (_diagnosticsShown) { HideCard(); ApplyStatus(_status); if (_status.Phase == LinkPhase.Streaming && _video.HasPicture) HideCard(); }
        else ShowDiagnostics();
    }

    /// <summary>
    /// Lists five checks, one per row: adb running, a device seen, a device ready, a session, and
    /// frames received. The device row describes only the first device: internet for a Tailnet
    /// address, Wi-Fi for TCP, otherwise cable. A failing card offers Reconnect, which restarts a
    /// live session or retries the search.
    /// </summary>
    private void ShowDiagnostics()
    {
        var devices = _manager.LastDevices;
        var ready = devices.FirstOrDefault(d => d.Ready);
        var session = _session;

        var lines = new List<(bool Ok, string Text)>
        {
            (_manager.AdbRunning, _manager.AdbRunning ? Strings.DiagAdbOk : Strings.DiagAdbBad),
            (devices.Count > 0, devices.Count == 0
                ? (_status.Hint == PhoneHint.SamsungOnCable ? Strings.DiagDeviceSamsungOff : Strings.DiagDeviceNone)
                : (Tailnet.IsTailnetAddress(devices[0].Serial) ? Strings.DiagDeviceInternet : devices[0].IsTcp ? Strings.DiagDeviceWifi : Strings.DiagDeviceCable)),
            (ready is not null, ready is not null ? Strings.DiagAuthOk : Strings.DiagAuthBad),
            (session is not null, session is not null ? Strings.DiagHelperOk : Strings.DiagHelperBad),
        };
        // The video row counts as good only after at least one frame and shows the video size, for
        // example "1080×2400" after the OK text.
        bool frames = session is not null && session.FrameCount > 0;
        var s = session?.VideoSize ?? (0, 0);
        lines.Add((frames, frames ? $"{Strings.DiagVideoOk}, {s.Item1}×{s.Item2}" : Strings.DiagVideoBad));

        var list = new StackPanel { Spacing = 7, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var (ok, text) in lines)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(new Ellipse
            {
                Width = 9, Height = 9, Fill = ok ? Palette.Good : Palette.Bad,
                VerticalAlignment = VerticalAlignment.Center,
            });
            row.Children.Add(new TextBlock
            {
                Text = text, FontSize = 12.5, Foreground = Palette.Text,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 240,
            });
            list.Children.Add(row);
        }

        // Set before ShowCard, which leaves this flag alone. ApplyStatus and ShowNewFrame then
        // treat the card as diagnostics.
        _diagnosticsShown = true;
        bool allGood = lines.All(l => l.Ok);
        _diagnosticsAllGood = allGood;
        ShowCard(allGood ? Icons.Check : Icons.Warning, Strings.DiagTitle, null,
            allGood ? Strings.CardClose : Strings.CardReconnect,
            () => { HideCard(); if (!allGood) { ApplyStatus(_status); if (_session is not null) _manager.RestartSession(); else _manager.RetryNow(); } },
            list);
    }

    /// <summary>
    /// A new toast replaces the previous text and restarts the timer, so it gets its full time even
    /// if another toast was showing.
    /// </summary>
    private void ShowToast(string text, double seconds = 3.5)
    {
        _toastText.Text = text;
        _toast.IsVisible = true;
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
        _toastTimer.Start();
    }

    /// <summary>
    /// Runs once a second. A black picture while the display was not deliberately switched off adds
    /// one, and three in a row show the toast once. Any non-black tick resets both values, so a
    /// later black spell can warn again.
    /// </summary>
    private void WatchPicture()
    {
        var session = _session;
        if (session is null || !_video.HasPicture) { _blackSeconds = 0; return; }
        if (session.PictureIsBlack && !_phoneDisplayOff)
        {
            _blackSeconds++;
            if (_blackSeconds >= 3 && !_blackToastShown)
            {
                _blackToastShown = true;
                ShowToast(Strings.ToastBlack, 6);
            }
        }
        else
        {
            _blackSeconds = 0;
            _blackToastShown = false;
        }
    }

    /// <summary>
    /// Control messages go through the injector while one exists and straight to the session
    /// otherwise. With neither, the message is dropped.
    /// </summary>
    private void Send(byte[] message)
    {
        if (_injector is not null) _injector.Send(message);
        else _session?.Send(message);
    }

    /// <summary>
    /// Sends a full press, down then up with repeat 0, and returns focus to the video so the
    /// keyboard keeps reaching the phone after a button click.
    /// </summary>
    private void PressKey(int androidKey, int meta = 0)
    {
        Send(ControlMsg.Keycode(ControlMsg.ActionDown, androidKey, 0, meta));
        Send(ControlMsg.Keycode(ControlMsg.ActionUp, androidKey, 0, meta));
        _video.Focus();
    }

    private void PressBack()
    {
        Send(ControlMsg.BackOrScreenOn(ControlMsg.ActionDown));
        Send(ControlMsg.BackOrScreenOn(ControlMsg.ActionUp));
        _video.Focus();
    }

    /// <summary>
    /// Flips the flag and sends the matching power state. This does not change the TurnScreenOff
    /// setting, which only decides the state at the next attach.
    /// </summary>
    private void TogglePhoneDisplay()
    {
        if (_session is null) return;
        _phoneDisplayOff = !_phoneDisplayOff;
        Send(ControlMsg.SetDisplayPower(!_phoneDisplayOff));
        RefreshScreenButton();
        _video.Focus();
    }

    private void RefreshScreenButton()
    {
        _screenButton.Icon = _phoneDisplayOff ? Icons.PhoneOff : Icons.Phone;
        _screenButton.Active = _phoneDisplayOff;
        _screenButton.Tip = _phoneDisplayOff ? Strings.TipScreenOn : Strings.TipScreenOff;
    }

    /// <summary>
    /// The file name adds a hyphenated timestamp to the localised name, since colons are not
    /// allowed in Windows file names. Whether the folder is the downloads folder only selects the
    /// toast text. Any exception shows the failure toast.
    /// </summary>
    private void TakeScreenshot()
    {
        if (!_video.HasPicture) return;
        try
        {
            string path = Path.Combine(AppPaths.EnsureScreenshotDir(out bool inDownloads),
                $"{Strings.ScreenshotName} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.png");
            bool ok = _video.SavePng(path);
            ShowToast(ok ? (inDownloads ? Strings.ToastShotSaved : Strings.ToastShotSavedElsewhere) : Strings.ToastShotFailed);
            Log.Info(Lang.T("Снимок: ", "Screenshot: ") + path);
        }
        catch (Exception e)
        {
            Log.Error(Lang.T("Снимок не сохранён", "Screenshot not saved"), e);
            ShowToast(Strings.ToastShotFailed);
        }
        _video.Focus();
    }

    /// <summary>
    /// Given to the TextInjector as its clipboard source. It returns null when sharing is off. The
    /// read is marshalled to the UI thread, and any error also becomes null.
    /// </summary>
    private async Task<string?> ReadComputerClipboardAsync()
    {
        if (!_settings.SharedClipboard) return null;
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            try { return Clipboard is { } c ? await c.TryGetTextAsync() : null; }
            catch { return (string?)null; }
        });
    }

    /// <summary>
    /// Returns false only when the window has no clipboard. Errors from SetTextAsync reach the
    /// caller, while a failed flush is only logged and still returns true.
    /// </summary>
    private async Task<bool> SetComputerClipboardAsync(string text)
    {
        var clipboard = Clipboard;
        if (clipboard is null) return false;
        await clipboard.SetTextAsync(text);
        // Без этой сдачи окно закрывается и увозит текст вместе с собой: буфер помнится,
        // только пока запущен тот, кто его записал.
        try { await clipboard.FlushAsync(); }
        catch (Exception e) { Log.Warn(Lang.T("Буфер обмена не передан системе: ", "Clipboard not handed over to the system: ") + e.Message); }
        return true;
    }

    /// <summary>
    /// Ignores text from a replaced session. The injector hears about the text even when sharing is
    /// off, and only the copy to the computer depends on the setting.
    /// </summary>
    private async void OnPhoneClipboard(ScrcpySession session, string text)
    {
        if (!ReferenceEquals(session, _session)) return;
        _injector?.NotePhoneClipboard(text);
        if (!_settings.SharedClipboard) return;
        try { if (await SetComputerClipboardAsync(text)) ShowToast(Strings.ToastCopied, 1.8); }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Буфер обмена компьютера недоступен: ", "The computer's clipboard is not available: ") + e.Message);
        }
    }

    /// <summary>Ctrl+V: вставляет текст из буфера компьютера; если его нет — посылает телефону Ctrl+V.</summary>
    private async void PasteFromComputer()
    {
        // Reads the computer clipboard whatever SharedClipboard is set to. Empty text, a read
        // error or no injector sends Ctrl+V to the phone instead.
        string? text = null;
        try { text = Clipboard is { } c ? await c.TryGetTextAsync() : null; }
        catch { }
        if (!string.IsNullOrEmpty(text) && _injector is not null) _injector.Paste(text);
        else PressKey((int)AndroidKey.V, (int)AndroidMeta.MetaCtrlOn);
    }

    /// <summary>
    /// Converts a pointer position into phone video coordinates and also returns the video size
    /// that the touch messages need. It returns false with all outputs zero when there is no
    /// session or picture, and otherwise returns the MapToPhone result.
    /// </summary>
    private bool PhonePoint(PointerEventArgs e, out int x, out int y, out int width, out int height)
    {
        x = y = width = height = 0;
        var session = _session;
        if (session is null || !_video.HasPicture) return false;
        (width, height) = session.VideoSize;
        var position = e.GetPosition(_video);
        return _video.MapToPhone(position, width, height, out x, out y);
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Focus moves to the video before any other check, so clicking the window always brings
        // keyboard input back, even with no session.
        _video.Focus();
        if (_session is null) return;
        var pointer = e.GetCurrentPoint(_video);
        var kind = pointer.Properties.PointerUpdateKind;

        bool onPicture = PhonePoint(e, out int x, out int y, out int width, out int height);

        if (kind == PointerUpdateKind.LeftButtonPressed)
        {
            if (!onPicture) return;
            // С Ctrl или Alt — щипок: второе касание зеркально относительно центра экрана.
            _fingerDown = true;
            // The mirror point is the opposite corner minus one. On a 1080×2400 video, x 200, y
            // 500 gets a second finger at 879, 1899, so dragging the first finger spreads or
            // pinches the two.
            _pinch = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            _lastX = x; _lastY = y;
            e.Pointer.Capture(_stage);
            Send(ControlMsg.Touch(ControlMsg.ActionDown, ControlMsg.SingleFinger, x, y, width, height, 1f));
            if (_pinch) Send(ControlMsg.Touch(ControlMsg.ActionDown, ControlMsg.PinchFinger, width - 1 - x, height - 1 - y, width, height, 1f));
            e.Handled = true;
        }
        else if (kind == PointerUpdateKind.RightButtonPressed)
        {
            _rightDown = true;
            // Only the down event is sent here, and OnPointerReleased sends the matching up, so
            // holding the button holds the key on the phone. The right-click setting is read on
            // every press.
            if (_settings.RightClick == "home") Send(ControlMsg.Keycode(ControlMsg.ActionDown, (int)AndroidKey.Home, 0, 0));
            else Send(ControlMsg.BackOrScreenOn(ControlMsg.ActionDown));
            e.Handled = true;
        }
        else if (kind == PointerUpdateKind.MiddleButtonPressed)
        {
            _middleDown = true;
            Send(ControlMsg.Keycode(ControlMsg.ActionDown, (int)AndroidKey.Home, 0, 0));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves are sent only while a touch is down and at most one every 7 ms. A failed mapping gives
    /// width 0 and is skipped, and so is a move to the same phone point, which saves messages when
    /// many window pixels map to one video pixel.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_fingerDown || _session is null) return;
        long now = Environment.TickCount64;
        if (now - _lastMoveTicks < 7) return;
        _lastMoveTicks = now;
        PhonePoint(e, out int x, out int y, out int width, out int height);
        if (width == 0 || (x == _lastX && y == _lastY)) return;
        _lastX = x; _lastY = y;
        Send(ControlMsg.Touch(ControlMsg.ActionMove, ControlMsg.SingleFinger, x, y, width, height, 1f));
        if (_pinch) Send(ControlMsg.Touch(ControlMsg.ActionMove, ControlMsg.PinchFinger, width - 1 - x, height - 1 - y, width, height, 1f));
    }

    /// <summary>
    /// Each case acts only if this window recorded the matching press, so a release whose press
    /// went elsewhere sends nothing to the phone.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        switch (e.InitialPressMouseButton)
        {
            case MouseButton.Left when _fingerDown:
                if (PhonePoint(e, out int x, out int y, out int width, out int height) || _session is not null)
                {
                    if (_session is not null && _video.HasPicture) { _lastX = x; _lastY = y; }
                }
                ReleaseFinger();
                e.Pointer.Capture(null);
                e.Handled = true;
                break;
            case MouseButton.Right when _rightDown:
                _rightDown = false;
                if (_settings.RightClick == "home") Send(ControlMsg.Keycode(ControlMsg.ActionUp, (int)AndroidKey.Home, 0, 0));
                else Send(ControlMsg.BackOrScreenOn(ControlMsg.ActionUp));
                e.Handled = true;
                break;
            case MouseButton.Middle when _middleDown:
                _middleDown = false;
                Send(ControlMsg.Keycode(ControlMsg.ActionUp, (int)AndroidKey.Home, 0, 0));
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Sends up events at the last position sent, with pressure 0, and ends pinch mode. The finger
    /// flag clears first, so a second call does nothing, and with no session only the flag changes.
    /// </summary>
    private void ReleaseFinger()
    {
        if (!_fingerDown) return;
        _fingerDown = false;
        var session = _session;
        if (session is null) { return; }
        var (width, height) = session.VideoSize;
        Send(ControlMsg.Touch(ControlMsg.ActionUp, ControlMsg.SingleFinger, _lastX, _lastY, width, height, 0));
        if (_pinch) Send(ControlMsg.Touch(ControlMsg.ActionUp, ControlMsg.PinchFinger, width - 1 - _lastX, height - 1 - _lastY, width, height, 0));
        _pinch = false;
    }

    /// <summary>
    /// Wheel deltas go through unchanged as scroll amounts at the pointer's phone position. Scrolls
    /// outside the picture are ignored.
    /// </summary>
    private void OnPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        if (!PhonePoint(e, out int x, out int y, out int width, out int height)) return;
        Send(ControlMsg.Scroll(x, y, width, height, (float)e.Delta.X, (float)e.Delta.Y));
        e.Handled = true;
    }

    /// <summary>
    /// The shortcut modifier is Cmd on macOS and Ctrl elsewhere, and outside macOS Ctrl with Alt
    /// does not count. With the modifier, paste is checked first and letters or digits go to the
    /// phone as Ctrl plus the key, adding Shift when held. Other keys are sent only if KeyMap has a
    /// special mapping. The rest stay unhandled and arrive as TextInput.
    /// </summary>
    private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        if (_session is null) return;
        var mods = e.KeyModifiers;

        if (_isMac ? mods.HasFlag(KeyModifiers.Meta) : mods.HasFlag(KeyModifiers.Control))
        {
            if (_isMac || !mods.HasFlag(KeyModifiers.Alt))
            {
                if (KeyMap.IsPaste(e.Key, e.PhysicalKey))
                {
                    // Вставка — из буфера этого компьютера.
                    e.Handled = true;
                    PasteFromComputer();
                    return;
                }
                if (KeyMap.TryLetterOrDigit(e.Key, e.PhysicalKey, out int androidKey))
                {
                    e.Handled = true;
                    int meta = (int)AndroidMeta.MetaCtrlOn
                               | (mods.HasFlag(KeyModifiers.Shift) ? (int)AndroidMeta.MetaShiftOn : 0);
                    KeyDownToPhone(e.Key, androidKey, meta);
                    return;
                }
            }
        }
        if (KeyMap.TrySpecial(e.Key, out int key))
        {
            e.Handled = true;
            KeyDownToPhone(e.Key, key, KeyMap.MetaState(mods, _isMac));
        }
    }

    /// <summary>
    /// The first down has repeat 0. Because the entry stays until key-up, each auto-repeat down
    /// raises it, giving 1, 2, 3.
    /// </summary>
    private void KeyDownToPhone(Key key, int androidKey, int meta)
    {
        int repeat = _keysDown.TryGetValue(key, out var prev) ? prev.Repeat + 1 : 0;
        _keysDown[key] = (androidKey, meta, repeat);
        Send(ControlMsg.Keycode(ControlMsg.ActionDown, androidKey, repeat, meta));
    }

    private void OnKeyUpTunnel(object? sender, KeyEventArgs e)
    {
        // Only keys whose down went to the phone get an up, sent with the stored code and meta.
        // Any other key-up is left for the rest of the window.
        if (_keysDown.Remove(e.Key, out var down))
        {
            Send(ControlMsg.Keycode(ControlMsg.ActionUp, down.AndroidKey, 0, down.Meta));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Sends an up for every held key, empties the map, then lifts any finger.
    /// </summary>
    private void ReleaseAllKeys()
    {
        foreach (var down in _keysDown.Values)
            Send(ControlMsg.Keycode(ControlMsg.ActionUp, down.AndroidKey, 0, down.Meta));
        _keysDown.Clear();
        ReleaseFinger();
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        var injector = _injector;
        if (injector is null || string.IsNullOrEmpty(e.Text)) return;
        // Управляющие символы не печатаем.
        string text = new(e.Text.Where(c => c >= ' ' && c != '\u007f').ToArray());
        // Characters below a space and DEL are dropped, so "a" followed by a backspace character
        // becomes "a", and input made only of such characters sends nothing.
        if (text.Length == 0) return;
        injector.Type(text);
        e.Handled = true;
    }

    /// <summary>
    /// Offers a copy only when a session exists and the drag carries files. Anything else shows the
    /// no-drop cursor.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.DragEffects = _session is not null && e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Files are sent one at a time, each awaiting the previous one. A 30 s sending toast is
    /// replaced by that file's result for 5 s. Items with no local path or no existing file are
    /// skipped, and the session is checked once at the start.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_session is null) return;
        var items = e.DataTransfer.TryGetFiles();
        if (items is null) return;
        foreach (var item in items)
        {
            string? path = item.TryGetLocalPath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
            ShowToast(Strings.ToastSending + Path.GetFileName(path), 30);
            var (_, message) = await _manager.SendFileAsync(path);
            ShowToast(message, 5);
        }
    }

    private void ToggleMic()
    {
        // The or-pattern binds inside is, so this reads Enabled && (phase is On, Starting or
        // WaitingForPhone). A route that is enabled but failed or waiting for the virtual mic
        // counts as off, and a click enables it again.
        bool on = _mic.Enabled && _micState.Phase is MicPhase.On or MicPhase.Starting or MicPhase.WaitingForPhone;
        if (on)
        {
            _mic.Disable();
            if (_micCardShown) HideCard();
            ShowToast(Strings.ToastMicOff);
        }
        else
        {
            // Clearing the flag makes the next On phase show its toast again.
            _micOnToastShown = false;
            if (_micCardShown) HideCard();
            _mic.Enable();
        }
    }

    /// <summary>
    /// Updates the button first: a mic icon for any working phase, active and with a level strip
    /// only when On. The level timer runs only in On, and leaving On zeroes the strip. Toasts and
    /// cards then depend on the phase and on the previous state.
    /// </summary>
    private void ApplyMicState(MicState state)
    {
        var previous = _micState;
        _micState = state;

        bool workingRoute = state.Phase is MicPhase.On or MicPhase.Starting or MicPhase.WaitingForPhone;
        _micButton.Icon = workingRoute ? Icons.Mic : Icons.MicOff;
        _micButton.Active = state.Phase == MicPhase.On;
        RefreshMicTip();

        _micLevelHost.IsVisible = state.Phase == MicPhase.On;
        if (state.Phase == MicPhase.On) _micTimer.Start();
        else { _micTimer.Stop(); _micLevel.Width = 0; }

        switch (state.Phase)
        {
            case MicPhase.On:
                // Карточка про установку могла быть открыта прямо сейчас — её закрывает результат.
                if (_micCardShown && !_micInstalling) HideCard();
                // Without an output the toast names the speakers. Otherwise it names the
                // microphone, with text chosen by whether it is the system default.
                if (!_micOnToastShown)
                {
                    _micOnToastShown = true;
                    string text = state.Output is null
                        ? Strings.ToastMicOnSpeakers
                        : string.Format(state.SystemDefault ? Strings.ToastMicOnDefault : Strings.ToastMicOnVirtual,
                            VirtualMic.MicrophoneName(state.Output));
                    // Путь назван лишь тогда, когда он не обычный и только что появился.
                    if (state.Via is "Bluetooth" or "Wi-Fi" && previous.Phase != MicPhase.On)
                        text = string.Format(Strings.ToastMicVia, state.Via) + " " + text;
                    // Shown for 10 s, once per enable, until something clears _micOnToastShown.
                    ShowToast(text, 10);
                }
                break;
            case MicPhase.WaitingForPhone:
                // Repeats only when the phase is entered or its detail text changes: 7 s for the
                // generic text, 12 s when a detail is given.
                if (previous.Phase != MicPhase.WaitingForPhone || previous.Detail != state.Detail)
                    ShowToast(state.Detail ?? Strings.ToastMicWaiting, state.Detail is null ? 7 : 12);
                break;
            case MicPhase.NeedsVirtualMic:
                // While an install runs, its progress card is left in place instead of being
                // replaced.
                if (!_micInstalling) ShowMicCard();
                break;
            case MicPhase.Failed:
                ShowToast(Strings.CardMicFailed + ". " + state.Detail, 12);
                break;
            case MicPhase.Off:
                if (_micCardShown && !_micInstalling) HideCard();
                break;
        }
    }

    private void RefreshMicTip()
    {
        _micButton.Tip = _micState.Phase switch
        {
            MicPhase.On => Strings.TipMicOff,
            MicPhase.Starting => Strings.TipMicStarting,
            MicPhase.WaitingForPhone => Strings.TipMicWaiting,
            _ => Strings.TipMicOn,
        };
    }

    /// <summary>
    /// Полоска уровня микрофона; обновляется таймером, меняется только её ширина.
    /// </summary>
    private void ShowMicLevel()
    {
        // With the 24-unit strip, a level of 0.04 gives √0.04 = 0.2 and a 5-unit bar. Levels above
        // 1 are capped at the full width.
        double level = Math.Min(1, Math.Sqrt(_mic.Level));   // корень: тихий голос тоже виден
        _micLevel.Width = Math.Round((BarWidth - 24) * level);
    }

    /// <summary>
    /// Offers install (or the download page where install is not possible), a speakers fallback
    /// that saves the choice and restarts the route, and a cancel that turns the mic off. The flag
    /// is set after ShowCard because ShowCard clears it.
    /// </summary>
    private void ShowMicCard()
    {
        bool canInstall = VirtualMic.CanInstallHere;
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        var install = new PillButton(canInstall ? Strings.CardMicInstall : Strings.CardMicOpenSite, primary: true);
        install.Click += InstallVirtualMic;
        var speakers = new PillButton(Strings.CardMicSpeakers);
        speakers.Click += () =>
        {
            _settings.MicOutput = "speakers";
            _settings.Save(AppPaths.SettingsFile);
            HideCard();
            _mic.Restart();
        };
        var cancel = new PillButton(Strings.CardMicCancel);
        cancel.Click += () => { HideCard(); _mic.Disable(); };
        panel.Children.Add(install);
        panel.Children.Add(speakers);
        panel.Children.Add(cancel);
        ShowCard(Icons.Mic, Strings.CardMicNeeds,
            canInstall ? Strings.CardMicNeedsDetail : Strings.CardMicNeedsDetailMac, extra: panel);
        _micCardShown = true;
    }

    /// <summary>
    /// Ставит виртуальный микрофон; ход установки идёт строкой в карточке. Где установка
    /// отсюда недоступна — открывает страницу загрузки и выключает микрофон.
    /// </summary>
    private async void InstallVirtualMic()
    {
        // Repeated clicks are ignored while an install runs.
        if (_micInstalling) return;
        if (!VirtualMic.CanInstallHere)
        {
            VirtualMic.OpenWebPage();
            HideCard();
            _mic.Disable();
            ShowToast(Strings.CardMicNeedsDetailMac, 12);
            return;
        }
        _micInstalling = true;
        var line = new TextBlock
        {
            FontSize = 12.5, Foreground = Palette.TextDim,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
        };
        // The card shows a progress line with no button. Progress callbacks are posted to the UI
        // thread and replace the line's text.
        ShowCard(Icons.Mic, Strings.CardMicInstalling, null, null, null, line);
        _micCardShown = true;
        try
        {
            var (ok, text) = await VirtualMic.InstallAsync(
                text => Dispatcher.UIThread.Post(() => line.Text = text), CancellationToken.None);
            // The card is hidden only if it is still the mic card. The toast stays 5 s on success
            // and 14 s on failure.
            if (_micCardShown) HideCard();
            ShowToast(text, ok ? 5 : 14);
            if (ok)
            {
                _settings.MicOutput = "virtual";
                _settings.Save(AppPaths.SettingsFile);
                _micOnToastShown = false;
                // On success, virtual output is saved and the mic enabled again, with its On toast
                // allowed to show.
                _mic.Enable();
            }
            else if (_mic.State.Phase == MicPhase.NeedsVirtualMic) _mic.Disable();
        }
        finally
        {
            // Whatever the outcome, the flag clears here, so a later install can start.
            _micInstalling = false;
        }
    }

    /// <summary>
    /// Rebuilt each time the menu opens, so checks and radios reflect the current settings. Gain
    /// changes apply live through ApplyGain, while output, default, source and link changes restart
    /// the route. The app install item is disabled without a phone or when the phone uses a Tailnet
    /// address.
    /// </summary>
    private MenuItem BuildMicMenu()
    {
        var mic = new MenuItem { Header = Strings.MenuMic };

        mic.Items.Add(Check(Strings.MenuMicEnabled, _mic.Enabled, value =>
        {
            // Acts only when the checked state differs from the mic, and then uses the same toggle
            // as the bar button.
            if (value != _mic.Enabled) ToggleMic();
        }));
        mic.Items.Add(new Separator());

        // Any output other than "speakers" counts as virtual, so an unset value ticks the virtual
        // item.
        var toVirtual = Radio(Strings.MenuMicToVirtual, _settings.MicOutput != "speakers",
            () => SetMicOutput("virtual"));
        var toSpeakers = Radio(Strings.MenuMicToSpeakers, _settings.MicOutput == "speakers",
            () => SetMicOutput("speakers"));
        toSpeakers.GroupName = toVirtual.GroupName = "mic-output";
        mic.Items.Add(toVirtual);
        mic.Items.Add(toSpeakers);

        if (OperatingSystem.IsWindows())
        {
            mic.Items.Add(Check(Strings.MenuMicDefault, _settings.MicMakeDefault, v =>
            {
                _settings.MicMakeDefault = v;
                _settings.Save(AppPaths.SettingsFile);
                _mic.Restart();
            }));
        }
        mic.Items.Add(new Separator());

        // The source setting is normalised before comparison, so an unset or unknown value can
        // still tick one of the three items.
        string current = MicSources.Normalize(_settings.MicSource);
        foreach ((string label, string value) in new[]
        {
            (Strings.MenuMicNormal, "mic"),
            (Strings.MenuMicVoice, "mic-voice-communication"),
            (Strings.MenuMicRaw, "mic-unprocessed"),
        })
        {
            var item = Radio(label, current == value, () => SetMicSource(value));
            item.GroupName = "mic-source";
            mic.Items.Add(item);
        }

        mic.Items.Add(new Separator());
        foreach ((string label, int db) in new[] { (Strings.MenuMicGain0, 0), (Strings.MenuMicGain6, 6), (Strings.MenuMicGain12, 12) })
        {
            // Offers gains of 0, 6 and 12 dB. The value is saved, then applied to the running
            // route without a restart.
            var item = Radio(label, _settings.MicGainDb == db, () =>
            {
                _settings.MicGainDb = db;
                _settings.Save(AppPaths.SettingsFile);
                _mic.ApplyGain();
            });
            item.GroupName = "mic-gain";
            mic.Items.Add(item);
        }

        // Путь микрофона: выбирается сам или только Bluetooth.
        mic.Items.Add(new Separator());
        // Any link value other than "bluetooth" ticks the automatic choice.
        var auto = Radio(Strings.MenuMicLinkAuto, _settings.MicLink != "bluetooth", () => SetMicLink("auto"));
        var bt = Radio(Strings.MenuMicLinkBluetooth, _settings.MicLink == "bluetooth", () => SetMicLink("bluetooth"));
        bt.GroupName = auto.GroupName = "mic-link";
        mic.Items.Add(auto);
        mic.Items.Add(bt);

        // Приложение на телефон ставится только не через интернет.
        string? phone = _mic.PhoneSerial;
        bool hasPhone = phone is not null && !Tailnet.IsTailnetAddress(phone);
        var install = new MenuItem
        {
            Header = hasPhone ? Strings.MenuMicInstallApp : Strings.MenuMicInstallAppNeedsCable,
            IsEnabled = hasPhone,
        };
        // The serial is captured when the menu is built. The item is disabled whenever the serial
        // is null.
        install.Click += async (_, _) => await InstallMicAppAsync(phone);
        mic.Items.Add(install);

        mic.Items.Add(new Separator());
        string? output = VirtualMic.FindOutput();
        // Without a virtual output the item installs one. Otherwise it shows the found
        // microphone's name as a disabled label.
        if (output is null) mic.Items.Add(Action(Strings.MenuMicInstall, InstallVirtualMic));
        else mic.Items.Add(new MenuItem
        {
            Header = Strings.MenuMicInstalled + VirtualMic.MicrophoneName(output),
            IsEnabled = false,
        });
        return mic;
    }

    /// <summary>
    /// SetMicOutput and SetMicLink do nothing for an unchanged value. Otherwise they save, re-allow
    /// the On toast so the new route is announced, and restart the mic.
    /// </summary>
    private void SetMicOutput(string output)
    {
        if (_settings.MicOutput == output) return;
        _settings.MicOutput = output;
        _settings.Save(AppPaths.SettingsFile);
        _micOnToastShown = false;
        _mic.Restart();
    }

    private void SetMicLink(string link)
    {
        if (_settings.MicLink == link) return;
        _settings.MicLink = link;
        _settings.Save(AppPaths.SettingsFile);
        _micOnToastShown = false;
        _mic.Restart();
    }

    /// <summary>
    /// A 60 s installing toast stays until the result replaces it. SessionException shows its
    /// message to the user and logs its detail. Any other exception shows a generic failure and is
    /// logged in full.
    /// </summary>
    private async Task InstallMicAppAsync(string? serial)
    {
        ShowToast(Strings.ToastMicAppInstalling, 60);
        try
        {
            ShowToast(await _mic.InstallAppAsync(serial!, CancellationToken.None), 12);
        }
        catch (SessionException e)
        {
            Log.Warn(Lang.T("Galvinex Mic не установился: ", "Galvinex Mic not installed: ") + e.Message + (e.Detail is null ? "" : "\n" + e.Detail));
            ShowToast(e.Message, 15);
        }
        catch (Exception e)
        {
            Log.Error(Lang.T("Galvinex Mic не установился", "Galvinex Mic not installed"), e);
            ShowToast(Strings.ToastMicAppFailed, 10);
        }
    }

    /// <summary>
    /// Does nothing for the same source. Otherwise it saves and restarts the route.
    /// </summary>
    private void SetMicSource(string source)
    {
        if (_settings.MicSource == source) return;
        _settings.MicSource = source;
        _settings.Save(AppPaths.SettingsFile);
        // Источник записи задаётся при запуске процесса — телефонную программу перезапускаем.
        _mic.Restart();
    }

    /// <summary>
    /// The first option is "auto", labelled with the language the system would pick. It is compared
    /// with the normalised setting, so exactly one item is ticked for a value Lang knows.
    /// </summary>
    private MenuItem BuildLanguageMenu()
    {
        var language = new MenuItem { Header = Strings.MenuLanguage };
        var options = new List<(string Label, string Value)> { (Strings.MenuLanguageAuto + " (" + Lang.NameOf(Lang.SystemChoice) + ")", "auto") };
        foreach (string lang in Lang.All) options.Add((Lang.NameOf(lang), lang));
        foreach ((string label, string value) in options)
        {
            var item = Radio(label, Lang.Normalize(_settings.Language) == value, () => SetLanguage(value));
            item.GroupName = "language";
            language.Items.Add(item);
        }
        return language;
    }

    /// <summary>
    /// Меняет язык вживую, без перезапуска.
    /// </summary>
    private void SetLanguage(string language)
    {
        // Does nothing when the normalised language is unchanged. Lang.Apply runs before
        // RefreshTexts, so the refreshed texts are in the new language. Menus are rebuilt on each
        // open and pick the language up there.
        if (Lang.Normalize(_settings.Language) == language) return;
        _settings.Language = language;
        _settings.Save(AppPaths.SettingsFile);
        Lang.Apply(language);
        Log.Info(Lang.T("Язык: ", "Language: ") + Lang.Choice + " (" + Lang.Current + ")");
        RefreshTexts();
    }

    /// <summary>
    /// Всё, что построено один раз при запуске, а не каждый вызов: кнопки, подсказки,
    /// открытая карточка.
    /// </summary>
    private void RefreshTexts()
    {
        // The toast is hidden rather than translated. Any open card is rebuilt from the current
        // state: diagnostics, the mic card (left alone during an install, closed if no longer
        // needed), or the status card.
        _backButton.Tip = Strings.TipBack;
        _homeButton.Tip = Strings.TipHome;
        _recentsButton.Tip = Strings.TipRecents;
        _shotButton.Tip = Strings.TipShot;
        _gearButton.Tip = Strings.TipSettings;
        RefreshScreenButton();
        RefreshMicTip();
        ToolTip.SetTip(_dotHost, DotTip(_status));
        _toastTimer.Stop();
        _toast.IsVisible = false;
        if (!_card.IsVisible) return;
        if (_diagnosticsShown) ShowDiagnostics();
        else if (_micCardShown)
        {
            // Во время установки карточку не трогаем.
            if (_micInstalling) return;
            if (_micState.Phase == MicPhase.NeedsVirtualMic) ShowMicCard();
            else HideCard();
        }
        else ApplyStatus(_status);
    }

    /// <summary>
    /// Built fresh on every open from current settings. Some items save themselves and the rest are
    /// saved when the menu closes. Toggles that change how the session starts, such as keep-awake,
    /// show-touches, clipboard and phone audio, restart the session, while topmost and the
    /// right-click choice take effect at once.
    /// </summary>
    private void OpenMenu()
    {
        var menu = new ContextMenu { Placement = PlacementMode.LeftEdgeAlignedBottom };

        var items = new List<object>();

        // The Wi-Fi address wins over the TailnetAddress. The header shows only the part before
        // the first colon, so "host:port" appears as "host".
        string? remoteTarget = _settings.WifiAddress ?? _settings.TailnetAddress;
        items.Add(Action(remoteTarget is null ? Strings.MenuWifi : Strings.MenuWifi + ": "
            + remoteTarget.Split(':')[0], async () =>
        {
            ShowToast(Strings.ToastWifiWorking, 20);
            var (_, message) = await _manager.EnableWifiAsync();
            ShowToast(message, 6);
        }));
        if (remoteTarget is not null)
        {
            items.Add(Action(Strings.MenuWifiForget, async () => await _manager.ForgetWifiAsync()));
        }

        var quality = new MenuItem { Header = Strings.MenuQuality };
        quality.Items.Add(Radio(Strings.MenuQualityAuto, _settings.Quality == "auto", () => SetQuality("auto")));
        quality.Items.Add(Radio(Strings.MenuQualityHigh, _settings.Quality == "high", () => SetQuality("high")));
        quality.Items.Add(Radio(Strings.MenuQualityEconomy, _settings.Quality == "economy", () => SetQuality("economy")));
        items.Add(quality);

        // Phone actions are disabled while no session exists, because the messages would have
        // nowhere to go.
        var phone = new MenuItem { Header = Strings.MenuPhone, IsEnabled = _session is not null };
        phone.Items.Add(Action(Strings.MenuVolumeUp, () => PressKey((int)AndroidKey.VolumeUp)));
        phone.Items.Add(Action(Strings.MenuVolumeDown, () => PressKey((int)AndroidKey.VolumeDown)));
        phone.Items.Add(Action(Strings.MenuPower, () => PressKey((int)AndroidKey.Power)));
        phone.Items.Add(Action(Strings.MenuNotifications, () => Send(ControlMsg.ExpandNotificationPanel())));
        phone.Items.Add(Action(Strings.MenuRotate, () => Send(ControlMsg.RotateDevice())));
        items.Add(phone);

        items.Add(new Separator());
        items.Add(Check(Strings.MenuTopmost, _settings.AlwaysOnTop, value => { _settings.AlwaysOnTop = value; Topmost = value; }));
        items.Add(Check(Strings.MenuKeepAwake, _settings.KeepAwake, value => { _settings.KeepAwake = value; _manager.RestartSession(); }));
        // Настройка сразу применяется к подключённому телефону.
        items.Add(Check(Strings.MenuTurnScreenOff, _settings.TurnScreenOff,
            value => { _settings.TurnScreenOff = value; if (_session is not null && value != _phoneDisplayOff) TogglePhoneDisplay(); }));
        // The TurnScreenOff handler toggles the display only when a session exists and its state
        // differs from the new value.
        items.Add(Check(Strings.MenuShowTouches, _settings.ShowTouches, value => { _settings.ShowTouches = value; _manager.RestartSession(); }));
        items.Add(Check(Strings.MenuPhoneAudio, _settings.PhoneAudio,
            value => { _settings.PhoneAudio = value; _settings.Save(AppPaths.SettingsFile); _manager.RestartSession(); }));
        items.Add(BuildMicMenu());
        items.Add(Check(Strings.MenuQuietTyping, _settings.QuietTyping,
            value => { _settings.QuietTyping = value; _manager.QuietTypingChanged(); }));
        items.Add(Check(Strings.MenuClipboard, _settings.SharedClipboard, value => { _settings.SharedClipboard = value; _manager.RestartSession(); }));

        var right = new MenuItem { Header = Strings.MenuRightClick };
        right.Items.Add(Radio(Strings.MenuRightBack, _settings.RightClick != "home", () => { _settings.RightClick = "back"; }));
        right.Items.Add(Radio(Strings.MenuRightHome, _settings.RightClick == "home", () => { _settings.RightClick = "home"; }));
        items.Add(right);

        items.Add(BuildLanguageMenu());

        items.Add(new Separator());
        // Same rule as the diagnostics button: restart a live session, otherwise retry the search.
        items.Add(Action(Strings.MenuReconnect, () => { if (_session is not null) _manager.RestartSession(); else _manager.RetryNow(); }));
        // The screenshot folder is created if missing before it opens. The log opens only if the
        // file exists.
        items.Add(Action(Strings.MenuShots, () => { OpenInShell(AppPaths.EnsureScreenshotDir(out _), createFolder: true); }));
        items.Add(Action(Strings.MenuLog, () => OpenInShell(AppPaths.LogFile, createFolder: false)));
        items.Add(new MenuItem { Header = $"ZenbeLix {Program.Version} · scrcpy {AppPaths.ServerVersion}", IsEnabled = false });
        foreach (object item in items) menu.Items.Add(item);

        menu.Closed += (_, _) =>
        {
            // Saves every menu change that did not save itself, for example topmost, keep-awake or
            // the right-click choice, then returns focus to the video.
            _settings.Save(AppPaths.SettingsFile);
            _video.Focus();
        };
        menu.Open(_gearButton);
    }

    private static MenuItem Action(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The callback receives the item's IsChecked as it is when the Click handler runs.
    /// </summary>
    private static MenuItem Check(string header, bool value, Action<bool> changed)
    {
        var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox, IsChecked = value };
        item.Click += (_, _) => changed(item.IsChecked);
        return item;
    }

    /// <summary>
    /// The item starts checked as given. Callers that need exclusive choice set GroupName on it.
    /// </summary>
    private static MenuItem Radio(string header, bool value, Action chosen)
    {
        var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.Radio, IsChecked = value };
        item.Click += (_, _) => chosen();
        return item;
    }

    /// <summary>
    /// Does nothing for the same quality. Otherwise it saves and restarts the session, since
    /// quality applies only when a session starts.
    /// </summary>
    private void SetQuality(string quality)
    {
        if (_settings.Quality == quality) return;
        _settings.Quality = quality;
        _settings.Save(AppPaths.SettingsFile);
        _manager.RestartSession();
    }

    /// <summary>
    /// Opens a folder or file with the platform's shell: shell execute on Windows, open on macOS,
    /// xdg-open elsewhere. Any failure, including a missing opener, is only logged.
    /// </summary>
    private static void OpenInShell(string path, bool createFolder)
    {
        try
        {
            if (createFolder) Directory.CreateDirectory(path);
            if (!createFolder && !File.Exists(path)) return;
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { path });
            else Process.Start("xdg-open", new[] { path });
        }
        catch (Exception e)
        {
            Log.Warn(Lang.T("Не открылось: ", "Did not open: ") + path + ": " + e.Message);
        }
    }
}
