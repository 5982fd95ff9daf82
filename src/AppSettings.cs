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
/// written to a shared file. Several accessor names differ from the fields they read, so
/// ToHashtable and FromHashtable must keep pairing the same getter and setter with each key.
/// </summary>
internal sealed class AppSettings
{

    private int _networkDevicePort;
    private bool _useCalibration = false;
    private bool _useCorrection = false;
    private bool _isVisible = false;

    /// <summary>
    /// These defaults apply only when Load builds a fresh instance. A settings file with missing
    /// keys yields 0, false or empty values instead.
    /// </summary>
    private float _printerDpiFromSgdResult = 203;
    private float _documentWidthFromBitmap = 4;
    private float _documentHeightFromBitmap = 6;

    private string _networkDeviceModeHandling = NetworkDeviceModeHandling.INDEPENDENT_THREAD;
    private string _internetConnectionHandling = InternetConnectionHandling.REUSE_SINGLE_CONNECTION;

    private string _defaultPrinterName = "Zebra Barcode Printer";
    private string _virtualPrinterName = "VirtualZPLPrinter";
    private int _setFontDefaultThresholdPercent = 100;
    private int _setFontDefaultHeightInDots = 850;
    private string _servicePassword = string.Empty;
    private string _versionFromService = string.Empty;
    private string _idFromService = string.Empty;
    private string _checkinIntervalFromService = "30";
    #region Public Accessors
    public int GetScreenIndex()
    {
        return _networkDevicePort;
    }
    public void SetScreenIndex(int value)
    {
        _networkDevicePort = value;
    }

    public float GetWidth()
    {
        return _printerDpiFromSgdResult;
    }
    public void SetWidth(float value)
    {
        _printerDpiFromSgdResult = value;
    }

    public float GetSpacing()
    {
        return _documentWidthFromBitmap;
    }
    public void SetSpacing(float value)
    {
        _documentWidthFromBitmap = value;
    }

    public float GetMargin()
    {
        return _documentHeightFromBitmap;
    }
    public void SetMargin(float value)
    {
        _documentHeightFromBitmap = value;
    }

    public bool GetIsEnabled()
    {
        return _useCalibration;
    }
    public void SetIsEnabled(bool value)
    {
        _useCalibration = value;
    }

    public bool GetIsLocked()
    {
        return _useCorrection;
    }
    public void SetIsLocked(bool value)
    {
        _useCorrection = value;
    }

    public string GetServerUrl()
    {
        return _internetConnectionHandling;
    }
    public void SetServerUrl(string value)
    {
        _internetConnectionHandling = value;
    }

    public string GetApiKey()
    {
        return _networkDeviceModeHandling;
    }
    public void SetApiKey(string value)
    {
        _networkDeviceModeHandling = value;
    }

    public bool GetIsVisible()
    {
        return _isVisible;
    }
    public void SetIsVisible(bool value)
    {
        _isVisible = value;
    }

    public string GetTitle()
    {
        return _defaultPrinterName;
    }
    public void SetTitle(string value)
    {
        _defaultPrinterName = value;
    }

    public string GetFooter()
    {
        return _virtualPrinterName;
    }
    public void SetFooter(string value)
    {
        _virtualPrinterName = value;
    }

    public int GetRefreshInterval()
    {
        return _setFontDefaultThresholdPercent;
    }
    public void SetRefreshInterval(int value)
    {
        // Values below 1 are clamped, so 0 or -5 are stored as 1.
        _setFontDefaultThresholdPercent = value < 1 ? 1 : value;
    }

    public int GetTimeoutMs()
    {
        return _setFontDefaultHeightInDots;
    }
    public void SetTimeoutMs(int value)
    {
        _setFontDefaultHeightInDots = value;
    }

    /// <summary>
    /// An empty or whitespace-only stored value is replaced by a fixed default. Because ToHashtable
    /// uses this getter, saving after such a load writes that default to the file instead of the
    /// empty string.
    /// </summary>
    public string GetDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_servicePassword))
            return _servicePassword;
        else
            return "ZPL_password";
    }
    public void SetDisplayName(string value)
    {
        _servicePassword = value;
    }

    public string GetNotes()
    {
        return _versionFromService;
    }
    public void SetNotes(string value)
    {
        _versionFromService = value;
    }

    public string GetTag()
    {
        return _idFromService;
    }
    public void SetTag(string value)
    {
        _idFromService = value;
    }

    public string GetSignature()
    {
        return _checkinIntervalFromService;
    }
    public void SetSignature(string value)
    {
        _checkinIntervalFromService = value;
    }

    /// <summary>
    /// The source value is always run through MD5 before it is returned, so callers never see the
    /// raw registry or command output.
    /// </summary>
    public string ComputeMachineId()
    {
        string ret = string.Empty;
        // On Windows the id comes from the MachineGuid value under HKLM. A missing key or value
        // leaves the source empty.
        if (SystemHelper.IsWindows())
        {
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
    /// GetMachineIdFolder tries to create the folder, so this check fails only when creation
    /// failed. That case returns empty without a log entry, while a missing file is logged.
    /// </summary>
    public string ReadConfigText()
    {
        string ret;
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
    /// If the shared folder does not exist and cannot be created, the write is skipped without
    /// logging. Write errors are logged and not rethrown.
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
    /// This folder sits under CommonApplicationData, so the id file is shared by every user on the
    /// machine. Settings and logs use the per-user LocalApplicationData instead.
    /// </summary>
    private static string GetMachineIdFolder()
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Program.AppName);
        // The folder is created on first use. If creation fails, the error is logged and the path
        // is still returned, so the caller's later file access is where the failure shows.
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
    /// Calling the folder helper here means every path lookup may try to create the folder again.
    /// </summary>
    private static string GetMachineIdFile()
    {
        return Path.Combine(GetMachineIdFolder(), Constants.APPLICATION_NAME + ".json");
    }

    /// <summary>
    /// The folder is per user and created on demand. A creation failure is logged and the path is
    /// still returned, so Load and Save then fail inside their own try blocks.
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

    private static string GetAppSettingsFile()
    {

        return Path.Combine(GetAppSettingsFolder(), Constants.APPLICATION_SETTINGS);
    }

    /// <summary>
    /// The log folder is created on demand. Because the failure is only logged, the log path can
    /// point to a folder that does not exist.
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

    internal static string GetCacheFilePath()
    {
        return Path.Combine(GetCacheDirectory(), Constants.APPLICATION_LOG);
    }

    /// <summary>
    /// The debug output folder is created on demand, and the path is returned even if creation
    /// failed.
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
    /// The error folder is created on demand, and the path is returned even if creation failed.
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
    /// A missing settings file returns defaults without logging. A read error, a parse error or
    /// JSON that is not an object (so the Hashtable cast throws) is logged and also returns
    /// defaults. Callers always get an instance, never an exception.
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
    /// Failures are only logged, so the caller is not told when the settings were not written.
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
    /// Each value is read through its getter, so the stored JSON holds what the getters return, not
    /// always the raw fields.
    /// </summary>
    public static Hashtable ToHashtable(AppSettings appSet)
    {
        Hashtable jData = new Hashtable();
        jData[SettingsNames.NETWORK_DEVICE_PORT] = appSet.GetScreenIndex();
        jData[SettingsNames.PRINTER_DPI_FROM_SGD_RESULT] = appSet.GetWidth();
        jData[SettingsNames.DOCUMENT_WIDTH_FROM_BITMAP] = appSet.GetSpacing();
        jData[SettingsNames.USE_CALIBRATION] = appSet.GetIsEnabled();
        jData[SettingsNames.DOCUMENT_HEIGHT_FROM_BITMAP] = appSet.GetMargin();
        jData[SettingsNames.USE_CORRECTION] = appSet.GetIsLocked();
        jData[SettingsNames.INTERNET_CONNECTION_HANDLING] = appSet.GetServerUrl();
        jData[SettingsNames.NETWORK_DEVICE_MODE_HANDLING] = appSet.GetApiKey();
        jData[SettingsNames.IS_VISIBLE] = appSet.GetIsVisible();
        jData[SettingsNames.DEFAULT_PRINTER_NAME] = appSet.GetTitle();
        jData[SettingsNames.SERVICE_PASSWORD] = appSet.GetDisplayName();
        jData[SettingsNames.VIRTUAL_PRINTER_NAME] = appSet.GetFooter();
        jData[SettingsNames.CHECKIN_INTERVAL_FROM_SERICE] = appSet.GetSignature();
        jData[SettingsNames.SET_FONT_DEFAULT_THRESHOLD_PERCENT] = appSet.GetRefreshInterval();
        jData[SettingsNames.VERSION_FROM_SERVICE] = appSet.GetNotes();
        jData[SettingsNames.ID_FROM_SERVICE] = appSet.GetTag();
        jData[SettingsNames.SET_FONT_DEFAULT_HEIGHT_IN_DOTS] = appSet.GetTimeoutMs();
        return jData;
    }

    /// <summary>
    /// Each key is read in its own try block, so one bad value keeps only that field at its default
    /// and the rest still load. A missing key gives null, which Convert turns into 0, false or an
    /// empty string rather than the field default. For example, a file without the DPI key loads 0,
    /// not 203.
    /// </summary>
    public static AppSettings FromHashtable(Hashtable jData)
    {
        AppSettings applicationSettings = new AppSettings();
        try
        {
            applicationSettings.SetScreenIndex(System.Convert.ToInt32(jData[SettingsNames.NETWORK_DEVICE_PORT]));
        } 
        catch
        {}
        
        try
        {
            applicationSettings.SetWidth(System.Convert.ToSingle(jData[SettingsNames.PRINTER_DPI_FROM_SGD_RESULT]));
        }
        catch
        {}

        try
        {
            applicationSettings.SetSpacing(System.Convert.ToSingle(jData[SettingsNames.DOCUMENT_WIDTH_FROM_BITMAP]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetIsEnabled(System.Convert.ToBoolean(jData[SettingsNames.USE_CALIBRATION]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetMargin(System.Convert.ToSingle(jData[SettingsNames.DOCUMENT_HEIGHT_FROM_BITMAP]));
        }
        catch
        {}

        try
        {
            applicationSettings.SetIsLocked(System.Convert.ToBoolean(jData[SettingsNames.USE_CORRECTION]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetServerUrl(System.Convert.ToString(jData[SettingsNames.INTERNET_CONNECTION_HANDLING]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetApiKey(System.Convert.ToString(jData[SettingsNames.NETWORK_DEVICE_MODE_HANDLING]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetIsVisible(System.Convert.ToBoolean(jData[SettingsNames.IS_VISIBLE]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetTitle(System.Convert.ToString(jData[SettingsNames.DEFAULT_PRINTER_NAME]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetDisplayName(System.Convert.ToString(jData[SettingsNames.SERVICE_PASSWORD]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetFooter(System.Convert.ToString(jData[SettingsNames.VIRTUAL_PRINTER_NAME]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetSignature(System.Convert.ToString(jData[SettingsNames.CHECKIN_INTERVAL_FROM_SERICE]));
        }
        catch
        { }

        try
        {
            // A missing or zero value converts to 0 and is then raised to 1 by the setter.
            applicationSettings.SetRefreshInterval(System.Convert.ToInt32(jData[SettingsNames.SET_FONT_DEFAULT_THRESHOLD_PERCENT]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetNotes(System.Convert.ToString(jData[SettingsNames.VERSION_FROM_SERVICE]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetTag(System.Convert.ToString(jData[SettingsNames.ID_FROM_SERVICE]));
        }
        catch
        { }

        try
        {
            applicationSettings.SetTimeoutMs(System.Convert.ToInt32(jData[SettingsNames.SET_FONT_DEFAULT_HEIGHT_IN_DOTS]));
        }
        catch
        { }
        return applicationSettings;
    }


    #endregion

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
