/*
 * Puts the app's icon in the Windows notification area and brings the main window back when the
 * icon is clicked. Show loads the icon, creates the tray icon and hooks its mouse events; each
 * click is queued onto the window's dispatcher, which runs BringWindowBack. Dispose releases the
 * tray icon.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;

namespace RalteNor.Client.Services;

/// <summary>
/// The app's icon in the notification area. Clicking it brings the main window back to the front.
/// Uses Assets/app.ico when the app ships one, otherwise the standard application icon.
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private const int IdiApplication = 32512;
    private const uint ImageIcon = 1;
    private const uint LrLoadFromFile = 0x10;
    private const uint LrDefaultSize = 0x40;

    /// <summary>
    /// The window that clicks bring back, and its dispatcher, captured once at construction.
    /// </summary>
    private readonly Window _window;
    private readonly DispatcherQueue _dispatcher;
    private readonly TrayIcon _trayIcon = new("RalteNor.Client.TrayIcon");

    public TrayIconService(Window window)
    {
        _window = window;
        // Window calls must run on this dispatcher, so click handling is queued through it rather
        // than run inside the tray event.
        _dispatcher = window.DispatcherQueue;
    }

    public void Show()
    {
        // The icon file is looked for next to the executable; a missing file or a failed load
        // leaves icon as zero.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
        var icon = File.Exists(iconPath)
            ? LoadImage(IntPtr.Zero, iconPath, ImageIcon, 0, 0, LrLoadFromFile | LrDefaultSize)
            : IntPtr.Zero;
        // LoadImage returns zero when it cannot load the file, so a zero handle falls back to the
        // system's standard application icon.
        _trayIcon.Icon = icon != IntPtr.Zero ? icon : LoadIcon(IntPtr.Zero, (IntPtr)IdiApplication);
        _trayIcon.ToolTip = "RalteNor";
        _trayIcon.Create();
        _trayIcon.MessageWindow.MouseEventReceived += (_, args) =>
        {
            // Only a left-button release or a double-click on the icon reacts; other mouse events
            // are ignored.
            if (args.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick)
                _dispatcher.TryEnqueue(BringWindowBack);
        };
    }

    private void BringWindowBack()
    {
        // A minimized window is restored first, so Show and Activate bring it back on screen
        // rather than leaving it on the taskbar.
        if (_window.AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        _window.AppWindow.Show();
        _window.Activate();
    }

    public void Dispose() => _trayIcon.Dispose();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint load);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr iconName);
}
