/*
 * Small static helpers for the status-bar program. They test the running OS, open a URL with the
 * system's default handler and strip characters that a file name cannot hold. They also expand
 * placeholder path templates into absolute paths, reporting a failure as a returned string instead
 * of an exception.
 */
using System.Runtime.InteropServices;
using SmartFormat;

namespace VirtualZPLPrinterMacOS
{
    static class Utils
    {
        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        public static bool IsLinux()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
        }

        public static bool IsOsx()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        public static void OpenURL(string url)
        {
            // Shell execution lets the OS choose the handler for the URL; Start may return null,
            // hence the conditional Dispose.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }

        public static string CleanFileName(string fileName)
        {
            // The invalid set depends on the OS: on Windows "a:b?.png" becomes "ab.png", while on
            // Linux and macOS mainly '/' and '\0' are removed.
            return string.Concat(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
        }

        /// <summary>
        /// Fills the placeholders of a path template ({Documents}, {Ticks}, ...). The result must be
        /// an absolute path; a failure comes back as "Error: " and its message.
        /// </summary>
        public static string ResolvePath(string template)
        {
            try
            {
                // Folders that do not exist yet still resolve, so a path never starts at the root.
                const Environment.SpecialFolderOption DoNotVerify = Environment.SpecialFolderOption.DoNotVerify;
                DateTime now = DateTime.Now;
                // The property names are the placeholder names, so {Documents} reads Documents.
                // Day and Hour are zero-padded but Month, Minute and Second are not: 5 March at
                // 09:07 gives 3, "05", "09" and 7.
                var values = new
                {
                    Documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, DoNotVerify),
                    Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, DoNotVerify),
                    AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, DoNotVerify),
                    Temp = Path.GetTempPath(),
                    Now = now,
                    Year = now.Year,
                    Month = now.Month,
                    Day = now.Day.ToString("00"),
                    Hour = now.Hour.ToString("00"),
                    Minute = now.Minute,
                    Second = now.Second,
                    Ticks = now.Ticks.ToString(),
                    Random = new Random().Next(1000, 10000),
                    Guid = Guid.NewGuid().ToString("N").Substring(0, 8),
                    Environment.UserName,
                    Environment.MachineName
                };

                // Backslashes are SmartFormat's escape character, so they are kept out of its way.
                string path = Smart.Format(template.Replace("\\", "\u0001"), values)
                    .Replace("\u0001", "\\")
                    .Replace('\\', Path.DirectorySeparatorChar)
                    .Replace('/', Path.DirectorySeparatorChar);

                // A template such as "labels/out.png" stays relative and fails here.
                if (!Path.IsPathRooted(path))
                    throw new Exception($"The path is not absolute: {path}");

                // GetFullPath also folds "." and ".." segments.
                return Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                // Callers must check for this prefix, since no exception escapes.
                return "Error: " + ex.Message;
            }
        }
    }
}
