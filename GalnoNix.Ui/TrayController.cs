using System;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;

namespace GalnoNix.Ui;

public sealed class TrayController
{
    private readonly TrayIcon _icon;
    private readonly TrayHost _host;
    private readonly SmallWindowSlot _small = new(MacApp.Activate);

    public TrayController(Application app, TrayHost host, TintaUi ui)
    {
        _host = host;
        _icon = new TrayIcon
        {
            ToolTipText = UiText.Running,
            IsVisible = true
        };
        // The system recolours a template icon for light or dark menu bars, so macOS needs no
        // theme variants.
        if (OperatingSystem.IsMacOS()) MacOSProperties.SetIsTemplateIcon(_icon, true);
        SetIcon(false);
        Rebuild();
        // The menu is rebuilt just before it opens, so recent signatures are current without
        // polling.
        _icon.Menu!.NeedsUpdate += (_, _) => Rebuild();
        _icon.Clicked += (_, _) => Rebuild();
        TrayIcon.SetIcons(app, new TrayIcons { _icon });

        // BusyChanged may fire on a worker thread, and the icon must only be touched on the UI
        // thread.
        ui.BusyChanged += busy => Dispatcher.UIThread.Post(() => SetIcon(busy));
    }

    private void Rebuild()
    {
        var menu = TrayMenu.Native(TrayMenu.Items(_host, () => Open(SmallWindows.Sites(_host)),
            () => Open(SmallWindows.Log(_host)),
            () => Open(SmallWindows.About(_host))));
        // The existing menu instance is kept because the NeedsUpdate handler is attached to it.
        _icon.Menu ??= new NativeMenu();
        _icon.Menu.Items.Clear();
        // ToList takes a snapshot because items are removed from the source while looping. Each
        // item is detached before being added, since a menu item can belong to only one menu.
        foreach (var item in menu.Items.ToList())
        {
            menu.Items.Remove(item);
            _icon.Menu.Items.Add(item);
        }
    }

    private void SetIcon(bool busy)
    {
        var name = OperatingSystem.IsMacOS()
            ? "macos-menubarTemplate@2x"
            : (Application.Current?.ActualThemeVariant == ThemeVariant.Light ? "tray-light-32" : "tray-dark-32");
        // macOS has no busy image, so there the busy state shows only in the tooltip.
        if (busy && !OperatingSystem.IsMacOS()) name += "-busy";
        using var s = AssetLoader.Open(new Uri($"avares://GalnoNix.Ui/Assets/{name}.png"));
        _icon.Icon = new WindowIcon(new Bitmap(s));
        _icon.ToolTipText = busy ? "TintaSign – čaka na vašo potrditev" : UiText.Running;
    }

    private void Open(Window w) => _small.Open(w);

    public void ShowStatus() => Open(SmallWindows.Status(_host,
        () => Open(SmallWindows.Sites(_host)), () => Open(SmallWindows.Log(_host))));
}

// Keeps exactly one of our dialogs open. Clicking the menu again replaces the old one;
// without this, repeated clicks were silently ignored and nothing appeared.
public sealed class SmallWindowSlot(Action? activateApp = null)
{
    public Window? Current { get; private set; }

    public void Open(Window w)
    {
        // The previous dialog closes before the new one takes the slot, so at most one is open.
        Current?.Close();
        Current = w;
        // A background agent has to step forward itself, or the dialog hides behind other apps.
        activateApp?.Invoke();
        w.Show();
        // Float it once above whatever the user is working in, then let it go back like any window.
        w.Topmost = true;
        w.Activate();
        // Background priority runs this after Show and Activate are processed, so the window is
        // already in front when it stops being topmost.
        Dispatcher.UIThread.Post(() => w.Topmost = false, DispatcherPriority.Background);
    }
}

// A background agent cannot take focus by itself on macOS; without this a dialog opens behind
// every other application and the user never sees it.
public static class MacApp
{
    private const string Objc = "/usr/lib/libobjc.A.dylib";

    [DllImport(Objc)] private static extern nint objc_getClass(string name);
    [DllImport(Objc)] private static extern nint sel_registerName(string name);
    [DllImport(Objc)] private static extern nint objc_msgSend(nint receiver, nint selector);
    [DllImport(Objc)] private static extern void objc_msgSend(nint receiver, nint selector, byte value);

    /// Bring the process to the front so a window we open is visible and takes keyboard input.
    public static void Activate()
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            // sharedApplication returns the process-wide NSApplication, or zero if none exists,
            // which is checked before sending.
            var app = objc_msgSend(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app != nint.Zero)
                objc_msgSend(app, sel_registerName("activateIgnoringOtherApps:"), 1);
        }
        catch (Exception)
        {
            // Focus is a convenience; a missing Objective-C runtime must not break the menu.
        }
    }
}
