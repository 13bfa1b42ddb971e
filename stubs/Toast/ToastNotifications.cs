// Stand-in for Windows' toast platform (Microsoft.Toolkit.Uwp.Notifications over WinRT), compiled into
// Notificador off Windows. Only the members that Notificador calls. Show() prints the toast as the host
// would show it. The host raises OnActivated when the user clicks the toast while the program runs; here
// that click is taken from the variable TOAST_CLICK: "toast" clicks the toast's body, a button's text
// clicks that button.
using System;
using System.Collections.Generic;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastGenericAppLogoCrop { Default, None, Circle }

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }
    }

    public static class ToastNotificationManagerCompat
    {
        public static event Action<ToastNotificationActivatedEventArgsCompat> OnActivated;

        internal static void Activate(string argument)
        {
            OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument });
        }
    }

    public class ToastButton
    {
        internal readonly string Content;
        internal readonly string Arguments;
        internal bool DismissActivation;

        public ToastButton(string content, string arguments)
        {
            Content = content;
            Arguments = arguments;
        }

        public ToastButton SetDismissActivation()
        {
            DismissActivation = true;
            return this;
        }
    }

    public class ToastContentBuilder
    {
        private readonly List<string> texts = new List<string>();
        private readonly List<ToastButton> buttons = new List<ToastButton>();
        private Uri logo;
        private ToastGenericAppLogoCrop logoCrop;

        public ToastContentBuilder AddText(string text)
        {
            texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddAppLogoOverride(Uri uri, ToastGenericAppLogoCrop hintCrop)
        {
            logo = uri;
            logoCrop = hintCrop;
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            buttons.Add(button);
            return this;
        }

        public void Show()
        {
            Console.WriteLine("[toast]");
            foreach (string text in texts)
                Console.WriteLine("  text: " + text);
            if (logo != null)
                Console.WriteLine($"  logo: {logo} (crop: {logoCrop})");
            foreach (ToastButton button in buttons)
                Console.WriteLine($"  button: {button.Content} (argument: {button.Arguments}, activation: {(button.DismissActivation ? "dismiss" : "foreground")})");

            string click = Environment.GetEnvironmentVariable("TOAST_CLICK");
            if (click == "toast")
            {
                // The toast itself carries no argument.
                ToastNotificationManagerCompat.Activate("");
                return;
            }
            ToastButton clicked = buttons.Find(b => b.Content == click);
            if (clicked == null)
                return;
            if (clicked.DismissActivation)
                Console.WriteLine($"[toast] dismissed by its button {clicked.Content}");
            else
                ToastNotificationManagerCompat.Activate(clicked.Arguments);
        }
    }
}
