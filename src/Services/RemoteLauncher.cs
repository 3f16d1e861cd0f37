/*
 * Locates the remote-desktop program for a PC's tool and starts it pointed at a remote ID. Find
 * prefers the path from settings and otherwise checks the default install folders; a null result
 * leads callers to show MissingMessage, and a found path goes to Connect, which builds the
 * tool-specific command line.
 */
using System.Diagnostics;
using Welvatro.Models;
namespace Welvatro.Services;

/// <summary>Finds AnyDesk or RustDesk and starts it for a remote ID.</summary>
public static class RemoteLauncher
{
    public static string? Find(RemoteTool tool, AppSettings settings)
    {
        var configured = tool == RemoteTool.RustDesk ? settings.RustDeskPath : settings.AnyDeskPath;
        // A configured path that does not exist is ignored without any message, so the search
        // falls back to the install folders.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;

        // Where the installers put them.
        var relative = tool == RemoteTool.RustDesk ? @"RustDesk\rustdesk.exe" : @"AnyDesk\AnyDesk.exe";
        // The 32-bit Program Files folder is checked first; GetFolderPath returns an empty string
        // for a folder the system lacks, and the filter drops it.
        return new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
            .Select(Environment.GetFolderPath)
            .Where(root => root.Length > 0)
            .Select(root => Path.Combine(root, relative))
            .FirstOrDefault(File.Exists);
    }

    public static string MissingMessage(RemoteTool tool)
    {
        var name = tool == RemoteTool.RustDesk ? "RustDesk" : "AnyDesk";
        return $"{name} was not found on this PC.\n\nInstall {name}, or set its path in Settings.";
    }

    /// <summary>
    /// AnyDesk takes the ID as its argument and, with --with-password, reads the password from
    /// standard input. RustDesk takes --connect ID and --password.
    /// </summary>
    public static void Connect(RemoteTool tool, string path, string id, string password)
    {
        var hasPassword = !string.IsNullOrEmpty(password);
        var start = new ProcessStartInfo(path) { UseShellExecute = false };
        if (tool == RemoteTool.RustDesk)
        {
            start.Arguments = "--connect " + Quote(id) + (hasPassword ? " --password " + Quote(password) : "");
        }
        else
        {
            start.Arguments = Quote(id) + (hasPassword ? " --with-password" : "");
            // Only when a password is sent does AnyDesk get a redirected standard input; without
            // one it starts with the ID alone.
            start.RedirectStandardInput = hasPassword;
        }

        using var process = Process.Start(start) ?? throw new InvalidOperationException("The program did not start: " + path);
        // The password goes out as one line and the stream is closed so the program sees the end
        // of input; disposing the Process afterwards leaves the started program running.
        if (start.RedirectStandardInput)
        {
            process.StandardInput.WriteLine(password);
            process.StandardInput.Close();
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, so an ID or password
    /// with spaces stays one argument: pw 2 becomes "pw 2".
    /// </summary>
    static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
}
