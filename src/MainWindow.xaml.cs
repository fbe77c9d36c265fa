/*
 * Hosts the app's single window, swapping its Host content between a login view and a home view
 * and driving theater-mode fullscreen. The window owns one LibVLC instance, created before the
 * XAML loads and disposed when the window closes, and passes it to the home view along with the
 * shared API client. A successful login builds the home view from the returned branding and
 * session. Logging out clears the stored session and shows login again.
 */
using System.Windows;
using System.Windows.Input;
using LibVLCSharp.Shared;
using CalmeLio.Models;
using CalmeLio.Services;
using CalmeLio.Views;

namespace CalmeLio;

public partial class MainWindow : Window
{
    public LibVLC LibVlc { get; }
    private readonly ApiClient _api = new();

    // OS-level fullscreen state
    private bool _isOsFullscreen = false;
    private WindowState _preFullscreenState;
    private WindowStyle _preFullscreenStyle;
    private Rect _preFullscreenBounds;

    public MainWindow()
    {
        // LibVLCSharp's native core is initialized before the LibVLC instance is constructed.
        LibVLCSharp.Shared.Core.Initialize();
        LibVlc = new LibVLC(enableDebugLogs: false);

        InitializeComponent();

        Closed += (_, _) => LibVlc.Dispose();

        // Preview key handling like Escape for Theater mode
        PreviewKeyDown += (_, e) =>
        {
            // Keys act only while the home view is shown: Escape leaves theater mode, Down moves
            // one channel forward and Up one back.
            if (Host.Content is HomeView hv)
            {
                if (e.Key == Key.Escape)
                {
                    hv.ExitTheaterIfActive();
                }
                else if (e.Key == Key.Down)
                {
                    hv.ChangeChannelInTheater(1);
                }
                else if (e.Key == Key.Up)
                {
                    hv.ChangeChannelInTheater(-1);
                }
            }
        };

        ShowLogin();
    }

    private void ShowLogin()
    {
        var login = new LoginView(_api);
        login.LoginSucceeded += (_, args) => ShowHome(args.Branding, args.Session);
        Host.Content = login;
    }

    private void ShowHome(Branding branding, Session session)
    {
        Title = branding.ResolvedAppName;
        var home = new HomeView(_api, LibVlc, branding, session);
        home.LoggedOut += (_, _) => { SessionStore.Clear(); ShowLogin(); };
        home.TheaterModeChanged += (_, on) => SetOsFullscreen(on);
        Host.Content = home;
    }

    private void SetOsFullscreen(bool on)
    {
        // A repeated request for the current state returns here, so the saved pre-fullscreen
        // bounds are not overwritten with fullscreen ones.
        if (on == _isOsFullscreen) return;
        _isOsFullscreen = on;

        if (on)
        {
            _preFullscreenState = WindowState;
            _preFullscreenStyle = WindowStyle;
            _preFullscreenBounds = new Rect(Left, Top, Width, Height);

            var screen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            // Screen bounds are in device pixels, and this transform converts them to WPF units;
            // at 150% scaling a 1920-pixel width becomes 1280. With no presentation source it
            // falls back to identity.
            var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;

            var topLeft = dpi.Transform(new Point(screen.Bounds.Left, screen.Bounds.Top));
            var size = dpi.Transform(new Point(screen.Bounds.Width, screen.Bounds.Height));

            // The window is set to Normal so that the explicit bounds below apply to the visible
            // window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            Topmost = true;
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = size.X;
            Height = size.Y;
        }
        else
        {
            Topmost = false;
            WindowStyle = _preFullscreenStyle;
            Left = _preFullscreenBounds.Left;
            Top = _preFullscreenBounds.Top;
            Width = _preFullscreenBounds.Width;
            Height = _preFullscreenBounds.Height;
            // The state is restored after the bounds, so the saved Normal bounds are in place
            // before it returns to any earlier state.
            WindowState = _preFullscreenState;
        }
    }
}
