// Stand-in for the system's toast notifications: the Microsoft.Toolkit.Uwp.Notifications package (which does not
// restore here) and WinRT's Windows.UI.Notifications (which does not exist under Mono). Only the members this program
// calls; a shown toast is written as one line of its texts to standard output.
using System;
using System.Collections.Generic;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration { Short, Long }

    public class ToastContentBuilder
    {
        private readonly List<string> _texts = new List<string>();

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text);
            return this;
        }

        public ToastContentBuilder SetToastDuration(ToastDuration duration) => this;

        public void Show(Action<ToastNotification> customize = null)
        {
            var toast = new ToastNotification();
            customize?.Invoke(toast);
            Console.WriteLine("[toast] " + string.Join(" | ", _texts));
        }
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public DateTimeOffset? ExpirationTime { get; set; }
    }
}
