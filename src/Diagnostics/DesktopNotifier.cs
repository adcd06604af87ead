/*
 * Shows a Windows balloon notification from a temporary tray icon, then a WinForms timer removes
 * the icon a second after the balloon's display time. With the default 6000 ms, the cleanup runs
 * at 7000 ms. Errors go to the file log and are not thrown.
 */
using System;
using System.Windows.Forms;

namespace SmsExcelAddin.Diagnostics
{
    public static class DesktopNotifier
    {
        /// <summary>
        /// Shows a Windows desktop balloon notification.
        /// </summary>
        public static void Show(string title, string message, int durationMs = 6000)
        {
            try
            {
                var notifyIcon = new NotifyIcon
                {
                    Icon = System.Drawing.SystemIcons.Information,
                    Visible = true,
                    BalloonTipTitle = title,
                    BalloonTipText = message,
                    BalloonTipIcon = ToolTipIcon.Info
                };

                notifyIcon.ShowBalloonTip(durationMs);

                // Dispose after the balloon has had time to show.
                var timer = new Timer { Interval = durationMs + 1000 };
                // The handler stops and disposes the timer so it runs only once. It hides the icon
                // before disposing it so that it leaves the tray.
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                FileLogger.LogException("DesktopNotifier.Show failed", ex);
            }
        }
    }
}
