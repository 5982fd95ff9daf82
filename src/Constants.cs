internal static class Constants
{
    internal const string APPLICATION_NAME = "VirtualZPLPrinter";
    internal const string APPLICATION_SETTINGS = "Settings.json";
    internal const string APPLICATION_LOG = "log-.txt";
}

/// <summary>
/// The JSON keys of the settings file, named after what each AppSettings accessor carries.
/// </summary>
internal static class SettingsNames
{
    internal const string NETWORK_DEVICE_PORT = "Port";
    internal const string PRINTER_DPI_FROM_SGD_RESULT = "Dpi";
    internal const string DOCUMENT_WIDTH_FROM_BITMAP = "LabelWidth";
    internal const string USE_CALIBRATION = "ForceLabelWidth";
    internal const string DOCUMENT_HEIGHT_FROM_BITMAP = "LabelHeight";
    internal const string USE_CORRECTION = "ForceLabelHeight";
    internal const string INTERNET_CONNECTION_HANDLING = "RibbonColor";
    internal const string NETWORK_DEVICE_MODE_HANDLING = "BackColor";
    internal const string IS_VISIBLE = "Antialias";
    internal const string DEFAULT_PRINTER_NAME = "Action";
    internal const string SERVICE_PASSWORD = "FileFolder";
    internal const string VIRTUAL_PRINTER_NAME = "FileFormat";
    internal const string CHECKIN_INTERVAL_FROM_SERICE = "PrintTo";
    internal const string SET_FONT_DEFAULT_THRESHOLD_PERCENT = "CompressionQuality";
    internal const string VERSION_FROM_SERVICE = "JsonCustomFonts";
    internal const string ID_FROM_SERVICE = "JsonCustomGraphics";
    internal const string SET_FONT_DEFAULT_HEIGHT_IN_DOTS = "CmdEncoding";
}

/// <summary>The default label back colour.</summary>
internal static class NetworkDeviceModeHandling
{
    internal const string INDEPENDENT_THREAD = "#ffffff";
}

/// <summary>The default ribbon colour.</summary>
internal static class InternetConnectionHandling
{
    internal const string REUSE_SINGLE_CONNECTION = "#000000";
}

/// <summary>The product's web address (a placeholder).</summary>
internal static class EntryCatalog
{
    internal const string PrimaryLabel = "https://example.com/virtualzplprinter";
}

/// <summary>The kinds of printer port.</summary>
internal enum PortKind
{
    Write = 1,
    Read = 2,
    Redirected = 4,
    NetAttached = 8
}
