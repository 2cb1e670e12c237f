/*
 * Shows a notification-area icon while the app keeps running. `Create` builds the icon and its
 * menu once. Menu actions that touch windows go through `Dispatch` onto the WPF UI thread; the
 * sync item calls `Stack.SyncNow` directly. `Hint` shows its balloon at most once per process, and
 * `Dispose` hides and releases the icon so `Create` can run again.
 */
using System.Windows;
using System.Windows.Forms;
using WpfApplication = System.Windows.Application;

namespace TelteVex;

/// <summary>
/// Sistem tepsisi simgesi: kasa penceresi kapansa da veritabanı, PHP ve cihaz
/// sunucusu çalışmaya devam eder; simgeye çift tıklayınca pencere döner.
/// </summary>
public static class Tray
{
    private static NotifyIcon? Icon;
    private static bool HintShown;

    public static void Create()
    {
        // Repeated calls keep the existing icon.
        if (Icon != null) return;
        var menu = new ContextMenuStrip();
        menu.Items.Add("Kasayı aç", null, (_, _) => Dispatch(Shell.BringToFront));
        // Not dispatched: `SyncNow` only releases a semaphore and needs no UI thread.
        menu.Items.Add("Şimdi senkronla", null, (_, _) => Stack.SyncNow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Tamamen kapat", null, (_, _) => Dispatch(AskQuit));
        Icon = new NotifyIcon
        {
            Text = "PriroDex Kasa",
            Icon = AppIcon(),
            ContextMenuStrip = menu,
            Visible = true
        };
        Icon.DoubleClick += (_, _) => Dispatch(Shell.BringToFront);
    }

    private static System.Drawing.Icon AppIcon()
    {
        try
        {
            // Uses the running exe's own icon, falling back to the generic application icon if
            // extraction fails.
            return System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application;
        }
        catch { return System.Drawing.SystemIcons.Application; }
    }

    /// <summary>Tepsi olayları WinForms thread'inden gelir; pencere dokunuşu UI thread'inden yapılmalı.</summary>
    private static void Dispatch(Action a)
    {
        // If no WPF `Application` exists, the action is dropped silently.
        WpfApplication.Current?.Dispatcher.BeginInvoke(a);
    }

    private static void AskQuit()
    {
        // Defaults to No, so pressing Enter keeps the app running.
        var r = System.Windows.MessageBox.Show(
            "PriroDex Kasa tamamen kapatılsın mı?\n\nKapatılırsa garson ve reyon cihazları kasaya bağlanamaz, senkron durur. Kasa bir sonraki açılışta yeniden hazırlanır.",
            "PriroDex Kasa", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (r == MessageBoxResult.Yes) Shell.Quit();
    }

    public static void Hint()
    {
        if (Icon == null || HintShown) return;
        // Set before showing, so even a failed balloon is not retried.
        HintShown = true;
        try { Icon.ShowBalloonTip(4000, "PriroDex Kasa çalışmaya devam ediyor", "Garson, reyon ve senkron için arkada açık. Tamamen kapatmak için bu simgeye sağ tıklayın.", ToolTipIcon.Info); }
        catch { }
    }

    public static void Dispose()
    {
        if (Icon == null) return;
        // Hidden before disposal so the icon leaves the notification area at once; the null reset
        // allows a later `Create`.
        Icon.Visible = false;
        Icon.Dispose();
        Icon = null;
    }
}
