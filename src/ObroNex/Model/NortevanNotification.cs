using Notifications.Wpf;
using System;
using System.Windows.Threading;

namespace ObroNex.Model
{
    /// <summary>
    /// Pop-up notifications: yes runs when the user clicks one, no when it closes.
    /// </summary>
    public class NortevanNotification
    {
        public static void ShowSuccess(string title, string message = "", Action yes = null, Action no = null)
        {
            Show(NotificationType.Success, title, message, yes, no);
        }

        public static void ShowInfo(string title, string message = "", Action yes = null, Action no = null)
        {
            Show(NotificationType.Information, title, message, yes, no);
        }

        public static void ShowWarning(string title, string message = "", Action yes = null, Action no = null)
        {
            Show(NotificationType.Warning, title, message, yes, no);
        }

        public static void ShowError(string title, string message = "", Action yes = null, Action no = null)
        {
            Show(NotificationType.Error, title, message, yes, no);
        }

        /// <summary>
        /// Shown on the UI thread of the host, as callers may run on a worker thread.
        /// </summary>
        private static void Show(NotificationType type, string title, string message, Action yes, Action no)
        {
            var app = System.Windows.Application.Current;
            var manager = new NotificationManager(app != null ? app.Dispatcher : Dispatcher.CurrentDispatcher);
            manager.Show(new NotificationContent { Type = type, Title = title, Message = message }, "", TimeSpan.FromSeconds(5), yes, no);
        }
    }
}
