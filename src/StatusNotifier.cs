using System;
using System.Windows.Forms;

/// <summary>
/// Shows a balloon on the tray icon that TrayForm hands over when it is built.
/// </summary>
internal static class StatusNotifier
{
    private static NotifyIcon trayIcon;

    internal static void SetIcon(NotifyIcon icon)
    {
        trayIcon = icon;
    }

    internal static void Notify(string title, string text, bool success)
    {
        if (trayIcon == null)
            return;

        try
        {
            trayIcon.ShowBalloonTip(3000, title, text, success ? ToolTipIcon.Info : ToolTipIcon.Error);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("Could not show notification: " + ex.Message);
        }
    }
}
