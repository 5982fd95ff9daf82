/*
 * Keeps the emulator's label and output settings in private fields behind get/set pairs, and turns
 * them into a Hashtable and back so the external JSON helper can store them in a per-user settings
 * file. Load reads that file and falls back to a fresh instance whenever it is missing or
 * unreadable; Save writes the current values back. A second, machine-wide folder holds a file
 * whose text ReadConfigText and WriteConfigText pass through unchanged. ComputeMachineId derives
 * an MD5-based id from the operating system's hardware or registry data. The folder helpers create
 * their directories on first use and log any failure.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Serilog;
using System.Security.Cryptography;

/// <summary>
/// Holds the emulator settings, which are loaded from and saved to a per-user JSON file. It also
/// provides the log, debug and error folders and a hashed machine id that can be read from or
/// written to a shared file.
/// </summary>
internal sealed class AppSettings
{

    /// <summary>
    /// Defaults below are what Load returns when no settings file exists or it cannot be read or
    /// decoded.
    /// </summary>
    private int _port;
    private bool _forceLabelWidth = false;
    private bool _forceLabelHeight = false;
    private bool _antiAlias = false;

    /// <summary>
    /// Label size is kept as width and height plus a dots-per-inch value; the defaults are a 4 by 6
    /// label at 203.
    /// </summary>
    private float _dpi = 203;
    private float _labelWidth = 4;
    private float _labelHeight = 6;

    /// <summary>
    /// Both colour defaults come from constants on other classes, so changing those constants
    /// changes what a fresh install uses.
    /// </summary>
    private string _labelBackColor = NetworkDeviceModeHandling.DEFAULT_BACK_COLOR;
    private string _ribbonColor = InternetConnectionHandling.DEFAULT_RIBBON_COLOR;

    /// <summary>
    /// These string and number defaults are copied as they stand into the settings file by Save.
    /// </summary>
    private string _action = "Zebra Barcode Printer";
    private string _fileFormat = "VirtualZPLPrinter";
    private int _compressionQuality = 100;
    private int _cmdEncoding = 850;
    private string _fileFolder = string.Empty;
    private string _jsonCustomFonts = string.Empty;
    private string _jsonCustomGraphics = string.Empty;
    private string _printTo = "30";
    #region Public Accessors
    public int GetPort()
    {
        return _port;
    }
    public void SetPort(int value)
    {
        _port = value;
    }

    public float GetDpi()
    {
        return _dpi;
    }
    public void SetDpi(float value)
    {
        _dpi = value;
    }

    public float GetLabelWidth()
    {
        return _labelWidth;
    }
    public void SetLabelWidth(float value)
    {
        _labelWidth = value;
    }

    public float GetLabelHeight()
    {
        return _labelHeight;
    }
    public void SetLabelHeight(float value)
    {
        _labelHeight = value;
    }

    public bool GetForceLabelWidth()
    {
        return _forceLabelWidth;
    }
    public void SetForceLabelWidth(bool value)
    {
        _forceLabelWidth = value;
    }

    public bool GetForceLabelHeight()
    {
        return _forceLabelHeight;
    }
    public void SetForceLabelHeight(bool value)
    {
        _forceLabelHeight = value;
    }

    public string GetRibbonColor()
    {
        return _ribbonColor;
    }
    public void SetRibbonColor(string value)
    {
        _ribbonColor = value;
    }

    public string GetLabelBackColor()
    {
        return _labelBackColor;
    }
    public void SetLabelBackColor(string value)
    {
        _labelBackColor = value;
    }

    public bool GetAntiAlias()
    {
        return _antiAlias;
    }
    public void SetAntiAlias(bool value)
    {
        _antiAlias = value;
    }

    public string GetAction()
    {
        return _action;
    }
    public void SetAction(string value)
    {
        _action = value;
    }

    public string GetFileFormat()
    {
        return _fileFormat;
    }
    public void SetFileFormat(string value)
    {
        _fileFormat = value;
    }

    public int GetCompressionQuality()
    {
        return _compressionQuality;
    }
    /// <summary>
    /// Only the lower bound is enforced: 0 or -5 are stored as 1, while any value above 1,
    /// including values over 100, is kept as given.
    /// </summary>
    public void SetCompressionQuality(int value)
    {
        _compressionQuality = value < 1 ? 1 : value;
    }

    public int GetCmdEncoding()
    {
        return _cmdEncoding;
    }
    public void SetCmdEncoding(int value)
    {
        _cmdEncoding = value;
    }

    /// <summary>
    /// A null, empty or whitespace folder reads back as a fixed fallback name. Because ToHashtable
    /// uses this getter, that fallback is what gets saved, so after one save and load the stored
    /// folder is no longer empty.
    /// </summary>
    public string GetFileFolder()
    {
        if (!string.IsNullOrWhiteSpace(_fileFolder))
            return _fileFolder;
        else
            return "ZPL_password";
    }
    public void SetFileFolder(string value)
    {
        _fileFolder = value;
    }

    public string GetJsonCustomFonts()
    {
        return _jsonCustomFonts;
    }
    public void SetJsonCustomFonts(string value)
    {
        _jsonCustomFonts = value;
    }

    public string GetJsonCustomGraphics()
    {
        return _jsonCustomGraphics;
    }
    public void SetJsonCustomGraphics(string value)
    {
        _jsonCustomGraphics = value;
    }

    public string GetPrintTo()
    {
        return _printTo;
    }
    public void SetPrintTo(string value)
    {
        _printTo = value;
    }

    /// <summary>
    /// Picks a source string by platform, hashes its ASCII bytes with MD5 and returns the result of
    /// GetStringFromHash. Every failure path, such as a missing registry key or a command that
    /// cannot start, leaves the source empty, and the empty string is then hashed like any other
    /// input.
    /// </summary>
    public string ComputeMachineId()
    {
        string ret = string.Empty;
        if (SystemHelper.IsWindows())
        {
            // Reads the MachineGuid value from the local machine's Cryptography key; if the key or
            // the value is absent, ret stays empty.
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            if (rk != null)
            {
                ret = (rk.GetValue("MachineGuid") == null
                            ? string.Empty
                            : rk.GetValue("MachineGuid")!.ToString());
                rk.Close();
            }
        }
        else if (SystemHelper.IsLinux())
        {
            // Runs an external command and keeps its whole trimmed standard output as the source.
            // Exceptions, such as the executable not being found, are swallowed, so ret stays
            // empty.
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("system_profiler");
                info.Arguments = "SPHardwareDataType";
                info.RedirectStandardOutput = true;
                info.UseShellExecute = false;
                info.CreateNoWindow = false;
                using (Process proc = new Process
                {
                    StartInfo = info
                })
                {
                    proc.Start();
                    ret = proc.StandardOutput.ReadToEnd().Trim();
                }
            }
            catch
            {
            }
        }
        else if (SystemHelper.IsMacOS())
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("dmidecode")
                {
                    Arguments = "-t 1",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = false
                };
                using (Process proc = new Process
                {
                    StartInfo = info
                })
                {
                    proc.Start();
                    // The first match is used with colons and spaces removed; if nothing matches,
                    // ret keeps its empty value.
                    MatchCollection matches = Regex.Matches(proc.StandardOutput.ReadToEnd().Trim(), "[:]?.+$");
                    if (matches.Count > 0)
                    {
                        ret = matches[0].Value.Replace(":", string.Empty).Replace(" ", string.Empty);
                    }
                }
            }
            catch
            {
            }
        }

        // Hashing runs on every platform path, so callers only ever see the hashed form and never
        // the raw registry or command output.
        using (MD5 md5Hash = MD5.Create())
        {
            byte[] hash = md5Hash.ComputeHash(Encoding.ASCII.GetBytes(ret));
            ret = GetStringFromHash(hash);
        }
        return ret;
    }
    #endregion

    #region Local Machine File Accessors
    public static string GetUserName()
    {
        return Environment.UserName;
    }

    /// <summary>
    /// Returns the shared file's full text, or an empty string when the folder is still missing
    /// after the creation attempt (no log), when the file does not exist (logged), or when reading
    /// throws (logged).
    /// </summary>
    public string ReadConfigText()
    {
        string ret;
        // GetMachineIdFolder tries to create the directory, so this check fails only when that
        // creation failed.
        if (!Directory.Exists(GetMachineIdFolder()))
        {
            return string.Empty;
        }

        if (!File.Exists(GetMachineIdFile()))
        {
            Log.Error("Machine id file does not exist!");
            return string.Empty;
        }

        try
        {
            string content = File.ReadAllText(GetMachineIdFile());
            ret = content;
            return ret;
        }
        catch (Exception exception)
        {
            Log.Error("Could not read from machine id file. Error: " + exception.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Overwrites the shared file with id, creating the file if needed. It does nothing when the
    /// folder could not be created, and it logs write errors instead of throwing them.
    /// </summary>
    public void WriteConfigText(string id)
    {
        if (!Directory.Exists(GetMachineIdFolder()))
        {
            return;
        }

        try
        {
            string path = GetMachineIdFile();
            string contents = id;
            File.WriteAllText(path, contents);
        }
        catch (Exception exception)
        {
            Log.Error("Could not write to machine id file. Error: " + exception.Message);
        }
    }

    /// <summary>
    /// Resolves a folder under the machine-wide application data location, so every user on the
    /// machine shares it. It creates the folder if needed, logs a failed creation, and returns the
    /// path either way.
    /// </summary>
    private static string GetMachineIdFolder()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Program.AppName);
        if (!Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception exception)
            {
                Log.Error("Could not create directory. Error: " + exception.Message);
            }
        }

        return dir;
    }

    /// <summary>
    /// Each call goes through GetMachineIdFolder again, so every use of this path also repeats the
    /// directory check.
    /// </summary>
    private static string GetMachineIdFile()
    {
        return Path.Combine(GetMachineIdFolder(), Constants.APPLICATION_NAME + ".json");
    }

    /// <summary>
    /// Per-user counterpart of the machine id folder, under local application data; the settings
    /// file lives here.
    /// </summary>
    private static string GetAppSettingsFolder()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.AppName);
        if (!Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception exception)
            {
                Log.Error("Could not create directory. Error: " + exception.Message);
            }
        }

        return dir;
    }

    /// <summary>
    /// Settings are per user, unlike the machine id file, because this folder sits under local
    /// application data.
    /// </summary>
    private static string GetAppSettingsFile()
    {

        return Path.Combine(GetAppSettingsFolder(), Constants.APPLICATION_SETTINGS);
    }

    /// <summary>
    /// Log folder: a logs subfolder of the per-user application folder. Like the other directory
    /// helpers, it returns the path even when creation failed, so the caller's later file access is
    /// where that failure surfaces.
    /// </summary>
    internal static string GetCacheDirectory()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.AppName, "logs");
        if (!Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception exception)
            {
                Log.Error("Could not create directory. Error: " + exception.Message);
            }
        }

        return dir;
    }

    /// <summary>
    /// Combines the log folder with the log file name constant; the directory is created as a side
    /// effect.
    /// </summary>
    internal static string GetCacheFilePath()
    {
        return Path.Combine(GetCacheDirectory(), Constants.APPLICATION_LOG);
    }

    /// <summary>
    /// Per-user debug subfolder, created on demand in the same way as the log folder.
    /// </summary>
    internal static string GetBackupDirectory()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.AppName, "debug");
        if (!Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception exception)
            {
                Log.Error("Could not create directory. Error: " + exception.Message);
            }
        }

        return dir;
    }

    /// <summary>
    /// Per-user error subfolder, created on demand in the same way as the log folder.
    /// </summary>
    internal static string GetReportDirectory()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.AppName, "error");
        if (!Directory.Exists(dir))
        {
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception exception)
            {
                Log.Error("Could not create directory. Error: " + exception.Message);
            }
        }

        return dir;
    }
    #endregion

    #region AppSettings Accessors
    /// <summary>
    /// Never throws: a missing file, a read error, JSON that does not decode to an object (the
    /// Hashtable cast throws) and any other exception all end in a default AppSettings, with only
    /// the exceptions logged.
    /// </summary>
    public static AppSettings Load()
    {
        try {
            string filePath = GetAppSettingsFile();
            if (File.Exists(filePath))
            {
                string contents = File.ReadAllText(filePath);
                AppSettings applicationSettings =
                    AppSettings.FromHashtable(
                        (Hashtable)JSON.JsonDecode(contents));
                return applicationSettings;
            }
        }
        catch (Exception ex)
        {
            Log.Error("Could not load Application Settings from File. Error: " + ex.Message);
        }

        return new AppSettings();
    }

    /// <summary>
    /// Writes the whole file each time from ToHashtable; errors are logged and swallowed, so a
    /// caller cannot tell whether the save succeeded.
    /// </summary>
    public void Save()
    {
        try
        {
            string path = GetAppSettingsFile();
            string contents =
                JSON.JsonEncode(AppSettings.ToHashtable(this));
            File.WriteAllText(path, contents);
        }
        catch (Exception exception)
        {
            Log.Error("Could not persist Application Settings to File. Error: " + exception.Message);
        }
    }

    /// <summary>
    /// Maps each of the 17 settings to its SettingsNames key. The key set must stay in step with
    /// FromHashtable, or a value saved here will not be read back.
    /// </summary>
    public static Hashtable ToHashtable(AppSettings appSet)
    {
        Hashtable jData = new Hashtable();
        jData[SettingsNames.PORT] = appSet.GetPort();
        jData[SettingsNames.DPI] = appSet.GetDpi();
        jData[SettingsNames.LABEL_WIDTH] = appSet.GetLabelWidth();
        jData[SettingsNames.FORCE_LABEL_WIDTH] = appSet.GetForceLabelWidth();
        jData[SettingsNames.LABEL_HEIGHT] = appSet.GetLabelHeight();
        jData[SettingsNames.FORCE_LABEL_HEIGHT] = appSet.GetForceLabelHeight();
        jData[SettingsNames.RIBBON_COLOR] = appSet.GetRibbonColor();
        jData[SettingsNames.BACK_COLOR] = appSet.GetLabelBackColor();
        jData[SettingsNames.ANTIALIAS] = appSet.GetAntiAlias();
        jData[SettingsNames.ACTION] = appSet.GetAction();
        jData[SettingsNames.FILE_FOLDER] = appSet.GetFileFolder();
        jData[SettingsNames.FILE_FORMAT] = appSet.GetFileFormat();
        jData[SettingsNames.PRINT_TO] = appSet.GetPrintTo();
        jData[SettingsNames.COMPRESSION_QUALITY] = appSet.GetCompressionQuality();
        jData[SettingsNames.JSON_CUSTOM_FONTS] = appSet.GetJsonCustomFonts();
        jData[SettingsNames.JSON_CUSTOM_GRAPHICS] = appSet.GetJsonCustomGraphics();
        jData[SettingsNames.CMD_ENCODING] = appSet.GetCmdEncoding();
        return jData;
    }

    /// <summary>
    /// Each field is converted inside its own try block, so one malformed value keeps only that
    /// field at its default and the rest still load. A key that is missing returns null from the
    /// Hashtable, and Convert turns null into 0, false or an empty string, which replaces the field
    /// default rather than keeping it.
    /// </summary>
    public static AppSettings FromHashtable(Hashtable jData)
    {
        AppSettings applicationSettings = new AppSettings();
        try
        {
            // For example, a stored port of 9100.0 decoded as a double becomes 9100 through
            // Convert.ToInt32, while a non-numeric string throws and leaves the port at its
            // default.
            applicationSettings.SetPort(System.Convert.ToInt32(jData[SettingsNames.PORT]));
        } 
        catch
        {}
        
        try
        {
            applicationSettings.SetDpi(System.Convert.ToSingle(jData[SettingsNames.DPI]));
        }
        catch
        {}

        try
        {
            applicationSettings.SetLabelWidth(System.Convert.ToSingle(jData[SettingsNames.LABEL_WIDTH]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetForceLabelWidth(System.Convert.ToBoolean(jData[SettingsNames.FORCE_LABEL_WIDTH]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetLabelHeight(System.Convert.ToSingle(jData[SettingsNames.LABEL_HEIGHT]));
        }
        catch
        {}

        try
        {
            applicationSettings.SetForceLabelHeight(System.Convert.ToBoolean(jData[SettingsNames.FORCE_LABEL_HEIGHT]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetRibbonColor(System.Convert.ToString(jData[SettingsNames.RIBBON_COLOR]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetLabelBackColor(System.Convert.ToString(jData[SettingsNames.BACK_COLOR]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetAntiAlias(System.Convert.ToBoolean(jData[SettingsNames.ANTIALIAS]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetAction(System.Convert.ToString(jData[SettingsNames.ACTION]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetFileFolder(System.Convert.ToString(jData[SettingsNames.FILE_FOLDER]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetFileFormat(System.Convert.ToString(jData[SettingsNames.FILE_FORMAT]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetPrintTo(System.Convert.ToString(jData[SettingsNames.PRINT_TO]));
        }
        catch
        { }

        try
        {
            // The value goes through the setter, so a stored 0 or negative quality loads as 1.
            applicationSettings.SetCompressionQuality(System.Convert.ToInt32(jData[SettingsNames.COMPRESSION_QUALITY]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetJsonCustomFonts(System.Convert.ToString(jData[SettingsNames.JSON_CUSTOM_FONTS]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetJsonCustomGraphics(System.Convert.ToString(jData[SettingsNames.JSON_CUSTOM_GRAPHICS]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetCmdEncoding(System.Convert.ToInt32(jData[SettingsNames.CMD_ENCODING]));
        }
        catch
        { }
        return applicationSettings;
    }


    #endregion

    /// <summary>
    /// Formats the hash bytes as uppercase hex, two characters per byte visited by the loop; for
    /// example, 0x0A becomes "0A" and 0xFF becomes "FF".
    /// </summary>
    private string GetStringFromHash(byte[] hash)
    {
        int count;
        StringBuilder stringBuilder = new StringBuilder(hash.Length);
        for (count = 0; count < hash.Length - 1; count++)
        {
            stringBuilder.Append(hash[count].ToString("X2"));
        }

        return stringBuilder.ToString();
    }
}
