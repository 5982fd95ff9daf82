/*
 * Holds the printer configuration with defaults, persists it as JSON in the user's Application
 * Support folder, and exposes per-user folders for fonts, graphics and logs. FromFile and Save
 * round-trip through ToHashtable and FromHashtable using PascalCase keys. Every folder getter
 * tries to create its directory on each access and logs rather than throws on failure. The license
 * key lives in a separate file under /Users/Shared. DeviceID derives a hashed machine identifier
 * from an OS-specific source.
 */
using System;
using System.IO;
using System.Collections;
using Neodynamic.SDK.ZPLPrinter;
using Serilog;

namespace VirtualZPLPrinterMacOS
{
    class Settings
    {
        /// <summary>
        /// These defaults apply to a new Settings and to FromFile when no readable file exists.
        /// LabelWidth and LabelHeight are multiplied by Dpi when rendering.
        /// </summary>
        public float Dpi { get; set; } = 203;
        public float LabelWidth { get; set; } = 4;
        public bool ForceLabelWidth { get; set; } = false;
        public float LabelHeight { get; set; } = 6;
        public bool ForceLabelHeight { get; set; } = false;
        public string RibbonColor { get; set; } = "#000000";
        public string BackColor { get; set; } = "#ffffff";
        public bool Antialias { get; set; } = false;
        /// <summary>
        /// Compared exactly against "writetofile" during processing; any other value means
        /// printing.
        /// </summary>
        public string Action { get; set; } = "writetofile";
        public string FileFolder
        {
            get
            {
                // A blank or whitespace value reads back as a template path that Utils.ResolvePath
                // turns into the real location. Because the getter substitutes it, ToHashtable
                // saves the template rather than a blank.
                if (string.IsNullOrWhiteSpace(_fileFolder))
                {
                    return "{Documents}/label_{Ticks}";
                }
                return _fileFolder;
            }
            set
            {
                _fileFolder = value;
            }
        }
        public string FileFormat { get; set; } = "PNG";
        private int _compressionQuality = 100;

        public int CompressionQuality
        {
            get { return _compressionQuality; }
            // Values below 1 are raised to 1, so 0 or -20 are stored as 1; larger values are kept
            // as given.
            set { _compressionQuality = value < 1 ? 1 : value; }
        }


        public string JsonCustomFonts { get; set; } = "";
        public string JsonCustomGraphics { get; set; } = "";
        /// <summary>
        /// Code page number handed to Encoding.GetEncoding when rendering and when decoding Base64
        /// payloads.
        /// </summary>
        public int CmdEncoding { get; set; } = 850; // cp850

        /// <summary>
        /// "Default" is a sentinel for the system default printer; names not found among the
        /// installed printers fall back to it.
        /// </summary>
        public string PrintTo { get; set; } = "Default";
        public int Port { get; set; }
        private string _fileFolder = "";

        /// <summary>
        /// Recomputed on every read. Takes the Windows MachineGuid, the Linux /etc/machine-id or
        /// the macOS IOPlatformUUID from ioreg, then MD5-hashes it and hex-encodes the hash. Errors
        /// in the Linux and macOS branches are swallowed, which leaves the raw id empty before
        /// hashing.
        /// </summary>
        public string DeviceID
        {
            get
            {
                string uniqueId = "";
                if (Utils.IsWindows())
                {
                    Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                    if (rk != null)
                    {
                        uniqueId = rk.GetValue("MachineGuid") == null ? "" : rk.GetValue("MachineGuid").ToString();
                        rk.Close();
                    }
                }
                else if (Utils.IsLinux())
                {
                    try
                    {
                        System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("cat")
                        {
                            Arguments = "/etc/machine-id",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = false,
                        };
                        using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                        {
                            p.StartInfo = info;
                            p.Start();

                            uniqueId = p.StandardOutput.ReadToEnd().Trim();
                        }
                    }
                    catch { }
                }
                else if (Utils.IsOsx())
                {
                    try
                    {
                        System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo("ioreg")
                        {
                            Arguments = "-rd1 -c IOPlatformExpertDevice",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = false
                        };
                        using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                        {
                            p.StartInfo = info;
                            p.Start();

                            string output = p.StandardOutput.ReadToEnd().Trim();
                            // The lazy group stops at the first closing quote after
                            // "IOPlatformUUID" = ; the Replace calls strip the prefix and quotes,
                            // leaving the bare value.
                            System.Text.RegularExpressions.MatchCollection mc = System.Text.RegularExpressions.Regex.Matches(output, "\"IOPlatformUUID\" = \"(.*?)\"");
                            if (mc.Count > 0)
                            {
                                uniqueId = mc[0].Value.Replace("\"IOPlatformUUID\" = \"", "").Replace("\"", "");
                            }
                        }
                    }
                    catch { }
                }

                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                    // Callers receive the hex of this hash, never the raw identifier.
                    byte[] hash = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(uniqueId));
                    uniqueId = ByteArrayToString(hash);
                }

                return uniqueId;
            }
        }

        public static string UserName
        {
            get
            {
                return Environment.UserName;
            }
        }

        /// <summary>
        /// Returns the file's whole text with no trimming; a missing or unreadable file is logged
        /// and yields an empty string. Both accessors go through GetLicenseFolder, which tries to
        /// create the folder first.
        /// </summary>
        public string LicenseKey
        {
            get
            {
                if (Directory.Exists(GetLicenseFolder))
                {
                    if (!File.Exists(GetLicenseFile))
                    {
                        Log.Error("The License file does not exist");
                    }
                    else
                    {
                        try
                        {
                            return File.ReadAllText(GetLicenseFile);
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Could not read License file: {ex.Message}");
                        }
                    }
                }

                return string.Empty;
            }
            set
            {
                // Writes only if the shared folder exists or could be created; write errors are
                // logged, not thrown.
                if (Directory.Exists(GetLicenseFolder))
                {
                    try
                    {
                        File.WriteAllText(GetLicenseFile, value);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not create License file: {ex.Message}");
                    }
                }
            }
        }

        private static string GetLicenseFolder
        {
            get
            {
                // Shared by all users of the machine, unlike the per-user config, fonts, graphics
                // and logs folders under $HOME.
                string customPath = System.IO.Path.Combine(@"/Users/Shared", MainProgram.NAME);
                if (!System.IO.Directory.Exists(customPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(customPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not create License folder: {ex.Message}");
                    }
                }

                return customPath;
            }
        }

        private static string GetLicenseFile
        {
            get
            {
                return System.IO.Path.Combine(GetLicenseFolder, "license");
            }
        }

        private static string GetConfigFolder
        {
            get
            {
                // Builds $HOME/Library/Application Support/<NAME>; if HOME is unset, Path.Combine
                // receives null and throws.
                string customPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Application Support"), MainProgram.NAME);
                if (!System.IO.Directory.Exists(customPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(customPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not create Config folder: {ex.Message}");
                    }
                }

                return customPath;
            }
        }

        private static string GetConfigFile
        {
            get
            {
                return System.IO.Path.Combine(GetConfigFolder, "settings");
            }
        }

        internal static string GetLogsFolder
        {
            get
            {
                string customPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Application Support"), MainProgram.NAME, "logs");
                if (!System.IO.Directory.Exists(customPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(customPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not create Logs folder: {ex.Message}");
                    }
                }

                return customPath;
            }
        }

        internal static string GetLogsFile
        {
            get
            {
                return System.IO.Path.Combine(GetLogsFolder, "log-.txt");
            }
        }

        internal static string GetFontsFolder
        {
            get
            {
                string customPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Application Support"), MainProgram.NAME, "fonts");
                if (!System.IO.Directory.Exists(customPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(customPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not create Fonts folder: {ex.Message}");
                    }
                }

                return customPath;
            }
        }

        internal static string GetGraphicsFolder
        {
            get
            {
                string customPath = System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library", "Application Support"), MainProgram.NAME, "graphics");
                if (!System.IO.Directory.Exists(customPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(customPath);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Could not create Graphics folder: {ex.Message}");
                    }
                }

                return customPath;
            }
        }

        /// <summary>
        /// Falls back to a default Settings when the file is absent or when reading, parsing or the
        /// Hashtable cast fails; errors are logged.
        /// </summary>
        public static Settings FromFile()
        {
            try
            {
                string configFile = GetConfigFile;
                if (System.IO.File.Exists(configFile))
                {
                    return FromHashtable((Hashtable)JSON.JsonDecode(System.IO.File.ReadAllText(configFile)));
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Could not get Settings from file: {ex.Message}");
            }

            return new Settings();
        }

        public void Save()
        {
            try
            {
                // Rewrites the whole file from ToHashtable; failures are only logged, so callers
                // cannot tell whether the save succeeded.
                System.IO.File.WriteAllText(GetConfigFile, JSON.JsonEncode(Settings.ToHashtable(this)));
            }
            catch(Exception ex)
            {
                Log.Error($"Could not save Settings to file: {ex.Message}");
            }

        }

        /// <summary>
        /// Keys must stay in step with FromHashtable. DeviceID and LicenseKey are not included,
        /// since the license has its own file.
        /// </summary>
        public static Hashtable ToHashtable(Settings settings)
        {
            return new Hashtable()
            {
                { "Port", settings.Port },
                { "Dpi", settings.Dpi },
                { "LabelWidth", settings.LabelWidth },
                { "ForceLabelWidth", settings.ForceLabelWidth },
                { "LabelHeight", settings.LabelHeight },
                { "ForceLabelHeight", settings.ForceLabelHeight },
                { "RibbonColor", settings.RibbonColor },
                { "BackColor", settings.BackColor },
                { "Antialias", settings.Antialias },
                { "Action", settings.Action },
                { "FileFolder", settings.FileFolder },
                { "FileFormat", settings.FileFormat },
                { "PrintTo", settings.PrintTo },
                { "CompressionQuality", settings.CompressionQuality },
                { "JsonCustomFonts", settings.JsonCustomFonts },
                { "JsonCustomGraphics", settings.JsonCustomGraphics },
                { "CmdEncoding", settings.CmdEncoding },
            };
        }

        /// <summary>
        /// Each key converts in its own try, so a value that fails to convert leaves that field at
        /// its default. An absent key behaves differently: the Hashtable returns null, and Convert
        /// turns null into 0, false or an empty string. A file without "Dpi" therefore yields Dpi
        /// 0, not 203. An empty FileFolder reads back as the template, and CompressionQuality 0 is
        /// raised to 1.
        /// </summary>
        public static Settings FromHashtable(Hashtable ht)
        {
            Settings settings = new Settings();

            try { settings.Port = Convert.ToInt32(ht["Port"]); } catch { }
            try { settings.Dpi = Convert.ToSingle(ht["Dpi"]); } catch { }
            try { settings.LabelWidth = Convert.ToSingle(ht["LabelWidth"]); } catch { }
            try { settings.ForceLabelWidth = Convert.ToBoolean(ht["ForceLabelWidth"]); } catch { }
            try { settings.LabelHeight = Convert.ToSingle(ht["LabelHeight"]); } catch { }
            try { settings.ForceLabelHeight = Convert.ToBoolean(ht["ForceLabelHeight"]); } catch { }
            try { settings.RibbonColor = Convert.ToString(ht["RibbonColor"]); } catch { }
            try { settings.BackColor = Convert.ToString(ht["BackColor"]); } catch { }
            try { settings.Antialias = Convert.ToBoolean(ht["Antialias"]); } catch { }
            try { settings.Action = Convert.ToString(ht["Action"]); } catch { }
            try { settings.FileFolder = Convert.ToString(ht["FileFolder"]); } catch { }
            try { settings.FileFormat = Convert.ToString(ht["FileFormat"]); } catch { }
            try { settings.PrintTo = Convert.ToString(ht["PrintTo"]); } catch { }
            try { settings.CompressionQuality = Convert.ToInt32(ht["CompressionQuality"]); } catch { }
            try { settings.JsonCustomFonts = Convert.ToString(ht["JsonCustomFonts"]); } catch { }
            try { settings.JsonCustomGraphics = Convert.ToString(ht["JsonCustomGraphics"]); } catch { }
            try { settings.CmdEncoding = Convert.ToInt32(ht["CmdEncoding"]); } catch { }

            return settings;
        }

        private string ByteArrayToString(byte[] arrInput)
        {
            int i;
            System.Text.StringBuilder sOutput = new System.Text.StringBuilder(arrInput.Length);
            for (i = 0; i < arrInput.Length - 1; i++)
            {
                // X2 gives two uppercase hex digits, so 10 becomes "0A" and 255 becomes "FF".
                sOutput.Append(arrInput[i].ToString("X2"));
            }
            return sOutput.ToString();
        }
    }
}
