/*
 * Starts the WinUI application. On launch it creates or reuses the main window, tries a Mica
 * backdrop and a 960x720 size, hosts a Frame that navigates to ShellPage, applies the saved theme,
 * sets an icon if one exists, and shows a tray icon that is disposed when the window closes. The
 * theme is stored under the "UI.Theme" setting as "Light", "Dark" or "Default": ApplySavedTheme
 * reads it at launch and SetTheme writes it. CurrentWindow throws until OnLaunched has assigned
 * the window. Unhandled exceptions are logged by type name and marked handled, and a static flag
 * guards against re-entry.
 */
using RalteNor.Client.Services;
using RalteNor.Client.Views;
using RalteNor.Core.Logging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.IO;
using WinRT;
using Windows.Graphics;

namespace RalteNor.Client
{
    public partial class App : Application
    {
        private Window? window;
        private TrayIconService? _trayIcon;
        /// <summary>
        /// Set while App_UnhandledException is logging, so an exception raised during that logging
        /// is only marked handled and is not logged again.
        /// </summary>
        private static bool _handlingException;

        public Window? MainWindow => window;

        /// <summary>
        /// Reading this before OnLaunched assigns the window throws InvalidOperationException.
        /// </summary>
        public static Window CurrentWindow =>
            ((App)Current).window ?? throw new InvalidOperationException("Main window not initialized.");

        public App()
        {
            this.InitializeComponent();
            this.UnhandledException += App_UnhandledException;
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            // The ??= keeps an existing window if OnLaunched runs again.
            window ??= new Window { Title = "RalteNor" };

            ApplyMicaBackdrop();
            ConfigureWindowSize();

            // Only a newly created Frame gets the NavigationFailed handler. Frame content that
            // already exists is reused as it is.
            if (window.Content is not Frame rootFrame)
            {
                rootFrame = new Frame();
                rootFrame.NavigationFailed += OnNavigationFailed;
                window.Content = rootFrame;
            }

            // The theme is set on the window's content, so it is applied once the content exists.
            ApplySavedTheme();

            // The launch arguments are passed to ShellPage as its navigation parameter.
            rootFrame.Navigate(typeof(ShellPage), e.Arguments);

            window.Activate();

            var assetIconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // The icon is optional, and a missing file leaves the window's default icon.
            if (File.Exists(assetIconPath))
            {
                window.AppWindow.SetIcon(assetIconPath);
            }

            _trayIcon = new TrayIconService(window);
            _trayIcon.Show();

            // The tray icon's lifetime is tied to this window's Closed event.
            window.Closed += (_, _) => { _trayIcon?.Dispose(); };

            AppServices.Log(LogLevel.Normal, nameof(App), "APP_STARTED",
                "Application started successfully");
        }

        private void ApplyMicaBackdrop()
        {
            if (window == null) return;

            try
            {
                window.SystemBackdrop = new MicaBackdrop();
            }
            catch
            {
                // Mica not supported on this OS version - fall back to default backdrop.
            }
        }

        private void ConfigureWindowSize()
        {
            if (window == null) return;

            try
            {
                window.AppWindow.Resize(new SizeInt32(960, 720));
            }
            catch
            {
                // AppWindow not available on all platforms.
            }
        }

        private void ApplySavedTheme()
        {
            if (window == null) return;

            try
            {
                var savedTheme = LocalSettingsHelper.LoadString("UI.Theme", "Default");

                if (window.Content is FrameworkElement rootElement)
                {
                    // Any stored string other than "Light" or "Dark" maps to ElementTheme.Default,
                    // including the "Default" fallback used when nothing is saved.
                    rootElement.RequestedTheme = savedTheme switch
                    {
                        "Light" => ElementTheme.Light,
                        "Dark" => ElementTheme.Dark,
                        _ => ElementTheme.Default
                    };
                }
            }
            catch
            {
                // Theme not critical.
            }
        }

        /// <summary>
        /// The theme is applied at once only if the content is a FrameworkElement, but it is saved
        /// in every case. A theme set before content exists therefore takes effect at the next
        /// ApplySavedTheme.
        /// </summary>
        public void SetTheme(ElementTheme theme)
        {
            if (window?.Content is FrameworkElement rootElement)
            {
                rootElement.RequestedTheme = theme;
            }

            var themeString = theme switch
            {
                ElementTheme.Light => "Light",
                ElementTheme.Dark => "Dark",
                _ => "Default"
            };
            LocalSettingsHelper.SaveSetting("UI.Theme", themeString);
        }

        public ElementTheme GetCurrentTheme()
        {
            // Returns the root element's requested theme, not the effective system theme. With no
            // FrameworkElement content it returns Default.
            if (window?.Content is FrameworkElement rootElement)
            {
                return rootElement.RequestedTheme;
            }
            return ElementTheme.Default;
        }

        void OnNavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            AppServices.Log(LogLevel.Light, nameof(App), "NAV_FAILED",
                "Navigation failed",
                errorCode: "NAV_001",
                details: $"Target type: {e.SourcePageType?.Name ?? "unknown"}");
            // After logging, the failure is rethrown as an exception that names the full page
            // type.
            throw new InvalidOperationException($"Navigation failed for page type {e.SourcePageType?.FullName}");
        }

        private void App_UnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
        {
            if (_handlingException)
            {
                e.Handled = true;
                return;
            }
            _handlingException = true;

            try
            {
                AppServices.Log(LogLevel.Light, nameof(App), "UNHANDLED_EXCEPTION",
                    "Unhandled exception occurred",
                    errorCode: "APP_ERR_001",
                    details: e.Exception?.GetType().Name);
            }
            catch
            {
                // Logging itself failed - don't let it propagate.
            }
            finally
            {
                // The flag is reset in finally, so later exceptions are logged again even if this
                // logging threw.
                _handlingException = false;
            }

            // Every exception is marked handled, not only re-entrant ones, so none of them ends
            // the process through this handler.
            e.Handled = true;
        }
    }
}
