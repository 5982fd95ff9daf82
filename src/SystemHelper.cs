/*
 * Gathers small platform helpers: OS checks, file-name cleanup, shell launching, picking a free
 * port and checking or building paths. BuildOutputPath expands a template with SmartFormat over a
 * sixteen-value record of folders, time parts, random values and machine details. It reports
 * failure as a returned message, not an exception. The methods share no state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SmartFormat;

internal sealed class SystemHelper
{
    public static bool IsWindows()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }

    public static bool IsLinux()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
    }

    public static bool IsMacOS()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }

    public static bool IsFreeBsd()
    {
        return RuntimeInformation.IsOSPlatform(OSPlatform.Create("FREEBSD"));
    }

    public static bool IsPlatform(OSPlatform platform)
    {
        return RuntimeInformation.IsOSPlatform(platform);
    }

    //Drops the characters that a file name may not hold
    public static string SanitizeFileName(string name)
    {
        // Each character is kept only if the OS invalid-name set lacks it. On Windows "a:b"
        // becomes "ab". A null name throws.
        return string.Concat(name.Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0));
    }

    //Opens a file, folder or address with the shell
    public static void OpenTarget(string target)
    {
        // Shell execution lets the OS pick the handler for a file, folder or address. Disposing
        // only releases the process object, without waiting for it.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
    }

    public static int GetFreePort()
    {
        try
        {
            // Binding to port 0 lets the OS choose a free UDP port. The socket closes on return,
            // so nothing holds the port afterwards, and any failure yields 0.
            using (UdpClient client = new UdpClient(0, AddressFamily.InterNetwork))
                return ((IPEndPoint)client.Client.LocalEndPoint).Port;
        }
        catch
        {
            return 0;
        }
    }

    //Expands a path template with folders, date and machine values
    public static string BuildOutputPath(string template)
    {
        if (string.IsNullOrWhiteSpace(template))
            return string.Empty;

        DateTime now = DateTime.Now;
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string temp = Path.GetTempPath();

        var values = new SixteenValueRecord<string, string, string, string, DateTime, int, int, string, string, int, int, string, int, string, string, string>(
            documents,
            desktop,
            appData,
            temp,
            now,
            now.Year,
            now.Month,
            now.Day.ToString(StringDecoder.Decode(2077641166)),
            now.Hour.ToString(StringDecoder.Decode(2077641159)),
            now.Minute,
            now.Second,
            now.Ticks.ToString(),
            new Random().Next(1000, 10000),
            Guid.NewGuid().ToString(StringDecoder.Decode(2077291370)).Substring(0, 8),
            Environment.UserName,
            Environment.MachineName);

        string result;
        try
        {
            // One token is swapped out before formatting and restored afterwards, so Smart.Format
            // does not treat it as syntax. Both slash kinds then become the platform separator.
            string path = Smart.Format(template.Replace(StringDecoder.Decode(2077294074), StringDecoder.Decode(2077294066)), values)
                .Replace(StringDecoder.Decode(2077294066), StringDecoder.Decode(2077294074))
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);

            if (!Path.IsPathRooted(path))
                throw new Exception(StringDecoder.Decode(2077640240));

            // GetFullPath folds "." and ".." segments, so "C:\out\..\x" becomes "C:\x" on Windows.
            result = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            // Every failure, including an unrooted result, comes back as a prefixed message
            // string. Callers can only tell it from a path by its content.
            result = StringDecoder.Decode(2077640319) + ex.Message;
        }

        return result;
    }

    public static bool IsDirectoryPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) || path.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            return true;

        // With no trailing separator, a path without an extension counts as a folder. "C:\logs" is
        // true, while "C:\logs\a.txt" and "C:\my.folder" are false.
        return string.IsNullOrEmpty(Path.GetExtension(path));
    }
}
