/*
 * Shows a Windows toast notification whose title and body come from the first two command-line
 * arguments, then logs activations to the console. Main wires the activation handler before
 * building and showing the toast.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        // With fewer than two arguments it prints usage and exits; extra arguments are ignored.
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: NotificationApp <title> <message>");
            return;
        }

        string title = args[0];
        string message = args[1];

        // The logo path is resolved against the executable's directory, not the working directory.
        string imagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Logo\notificador.png");

        ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

        new ToastContentBuilder()
            .AddText(title)
            .AddText(message)
            .AddAppLogoOverride(new System.Uri("file:///" + imagePath), ToastGenericAppLogoCrop.Circle)
            .AddButton(new ToastButton("Aceptar", "dismiss")
                .SetDismissActivation())
            .Show();
        Console.WriteLine($"Notification shown: {title} - {message}");
    }
    
    static void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
    {
        Console.WriteLine("Notification activated: " + e.Argument);

        // "dismiss" is the argument given to the Aceptar button; any other argument takes the else
        // branch.
        if (e.Argument == "dismiss")
        {
            Console.WriteLine("Notification dismissed via button.");
        }
        else
        {
            Console.WriteLine("Notification dismissed via other part.");
        }
    }
}
