using System.ComponentModel;
using System.Diagnostics;

namespace BelbeLia.Services;

/// <summary>
/// Desktop notification through notify-send (freedesktop desktops); where that program is not
/// found, the notification is written to standard output.
/// </summary>
public class NotificationService
{
    public void Show(string title, string body)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("notify-send") { ArgumentList = { title, body }, UseShellExecute = false });
        }
        catch (Win32Exception)
        {
            Console.WriteLine($"[{title}] {body}");
        }
    }
}
