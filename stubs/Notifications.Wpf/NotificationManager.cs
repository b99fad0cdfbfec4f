// Replacement for Notifications.Wpf (small WPF code, not the library): a toast window at the bottom right of the
// screen that shows given content or a title and message, runs onClick when clicked and onClose when it closes.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Notifications.Wpf
{
    public enum NotificationType
    {
        Information,
        Success,
        Warning,
        Error
    }

    public class NotificationContent
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }
    }

    public class NotificationManager
    {
        private readonly Dispatcher _dispatcher;
        private Window _window;

        public NotificationManager(Dispatcher dispatcher = null)
        {
            _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
        }

        public void Show(object content, string areaName = "", TimeSpan? expirationTime = null, Action onClick = null, Action onClose = null)
        {
            _dispatcher.Invoke(new Action(() => Open(content, expirationTime ?? TimeSpan.FromSeconds(5), onClick, onClose)));
        }

        /// <summary>Shows the content until the time runs out or Hide is called.</summary>
        public void ShowV2(object content, string areaName, TimeSpan expirationTime, Action onClick, Action onClose)
        {
            Show(content, areaName, expirationTime, onClick, onClose);
        }

        /// <summary>Closes what this manager shows after the delay.</summary>
        public void Hide(TimeSpan delay)
        {
            _dispatcher.Invoke(new Action(() => CloseAfter(_window, delay)));
        }

        private void Open(object content, TimeSpan expirationTime, Action onClick, Action onClose)
        {
            var text = content as NotificationContent;
            var window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 300,
                Background = text == null ? Brushes.White : Brush(text.Type),
                Content = text == null ? content : new StackPanel
                {
                    Margin = new Thickness(12),
                    Children =
                    {
                        new TextBlock { Text = text.Title, FontWeight = FontWeights.Bold, Foreground = Brushes.White },
                        new TextBlock { Text = text.Message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 }
                    }
                }
            };
            window.MouseLeftButtonUp += (s, e) =>
            {
                onClick?.Invoke();
                window.Close();
            };
            window.Closed += (s, e) => onClose?.Invoke();
            window.Loaded += (s, e) =>
            {
                window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 8;
                window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 8;
            };
            _window = window;
            window.Show();
            CloseAfter(window, expirationTime);
        }

        private static void CloseAfter(Window window, TimeSpan delay)
        {
            if (window == null) return;
            var timer = new DispatcherTimer { Interval = delay };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                if (window.IsVisible) window.Close();
            };
            timer.Start();
        }

        private static Brush Brush(NotificationType type)
        {
            switch (type)
            {
                case NotificationType.Success:
                    return Brushes.SeaGreen;
                case NotificationType.Warning:
                    return Brushes.DarkOrange;
                case NotificationType.Error:
                    return Brushes.Firebrick;
                default:
                    return Brushes.SteelBlue;
            }
        }
    }
}
