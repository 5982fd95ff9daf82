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
    internal const string PORT = "Port";
    internal const string DPI = "Dpi";
    internal const string LABEL_WIDTH = "LabelWidth";
    internal const string FORCE_LABEL_WIDTH = "ForceLabelWidth";
    internal const string LABEL_HEIGHT = "LabelHeight";
    internal const string FORCE_LABEL_HEIGHT = "ForceLabelHeight";
    internal const string RIBBON_COLOR = "RibbonColor";
    internal const string BACK_COLOR = "BackColor";
    internal const string ANTIALIAS = "Antialias";
    internal const string ACTION = "Action";
    internal const string FILE_FOLDER = "FileFolder";
    internal const string FILE_FORMAT = "FileFormat";
    internal const string PRINT_TO = "PrintTo";
    internal const string COMPRESSION_QUALITY = "CompressionQuality";
    internal const string JSON_CUSTOM_FONTS = "JsonCustomFonts";
    internal const string JSON_CUSTOM_GRAPHICS = "JsonCustomGraphics";
    internal const string CMD_ENCODING = "CmdEncoding";
}

/// <summary>The default label back colour.</summary>
internal static class NetworkDeviceModeHandling
{
    internal const string DEFAULT_BACK_COLOR = "#ffffff";
}

/// <summary>The default ribbon colour.</summary>
internal static class InternetConnectionHandling
{
    internal const string DEFAULT_RIBBON_COLOR = "#000000";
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
