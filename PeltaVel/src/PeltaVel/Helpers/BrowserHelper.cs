/*
 * Launches a browser on a URL in a way that depends on the platform. On Windows it uses chrome.exe
 * from one of three install folders, on macOS it uses the Chrome app through open, and elsewhere
 * it uses a Chrome command found on PATH. Each platform falls back to its default handler, and the
 * process is started but not waited on.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PeltaVel.Helpers;

/// <summary>
/// Opens a URL in Chrome where Chrome is installed, else in the system's default browser.
/// </summary>
public static class BrowserHelper
{
    public static void OpenUrlInChromeOrDefault(string url)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The folders are checked in this order: machine-wide install, 32-bit install, then
            // per-user install; the result is null when none holds chrome.exe.
            string chromePath = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe")
            }.FirstOrDefault(File.Exists);

            // UseShellExecute hands a bare URL to the default browser.
            Process.Start(chromePath != null
                ? new ProcessStartInfo(chromePath, url)
                : new ProcessStartInfo(url) { UseShellExecute = true });
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // The -a option names the app to use; without it, open hands the URL to the default
            // handler.
            Process.Start(Directory.Exists("/Applications/Google Chrome.app")
                ? new ProcessStartInfo("open", new[] { "-a", "Google Chrome", url })
                : new ProcessStartInfo("open", new[] { url }));
        }
        else
        {
            // Only an exact file name is matched, with no extension added.
            string chrome = new[] { "google-chrome", "google-chrome-stable" }.FirstOrDefault(IsOnPath);
            Process.Start(new ProcessStartInfo(chrome ?? "xdg-open", new[] { url }));
        }
    }

    /// <summary>
    /// A missing or empty PATH gives no folders, so the answer is false.
    /// </summary>
    private static bool IsOnPath(string command)
    {
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Any(folder => File.Exists(Path.Combine(folder, command)));
    }
}
