/*
 * Turns a string of label commands into rendered images and either saves them as files or sends
 * them to a Windows printer. Input that looks like a JSON object is parsed by ApplySettings, which
 * first copies any settings overrides it holds onto the freshly loaded AppSettings and then pulls
 * out the command text, decoding Base64 if asked. Any other input is flattened by JoinLines.
 * PrintLabel then sets up a ZPLPrinter from those settings, registers stored fonts and graphics,
 * and branches on the output mode. Failures are logged, and where no image comes out the raw input
 * is dumped to a temp file.
 */
using Serilog;
using System;
using System.Collections;
using System.IO;
using System.Text;
using Neodynamic.SDK.ZPLPrinter;
using Neodynamic.SDK.ZPLPrinter.Printing;

/// <summary>
/// Stateless holder of static helpers; each PrintLabel call loads its own settings, so calls share
/// no state through this class.
/// </summary>
internal sealed class LabelRenderer
{

    /// <summary>
    /// Catches every exception, so a bad label never reaches the caller; failures show up only in
    /// the log, status notifications and temp dump files.
    /// </summary>
    internal static void PrintLabel(string commands)
    {
        try
        {
            // Settings are loaded before the input is parsed because ApplySettings writes JSON
            // overrides into this same instance, and the printer set up below reads them back.
            var settings = AppSettings.Load();
            var licenseOwner = string.Empty;
            var licenseKey = settings.GetLicenseKey();

            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                // A key with a dash after its first character is split: for "ABC-XYZ" the owner
                // becomes a looked-up prefix plus "ABC" and the key becomes "XYZ". With no dash,
                // or a dash at index 0, the whole key is kept and the owner comes from the stored
                // owner setting. An empty or blank key leaves the owner empty.
                var separator = licenseKey.IndexOf('-');

                if (separator > 0)
                {
                    licenseOwner = StringLookup.Get(157800914) + licenseKey.Substring(0, separator);

                    licenseKey = licenseKey.Substring(separator + 1);
                }
                else
                {
                    licenseOwner = StringLookup.Get(157800942) + settings.GetLicenseOwner();
                }
            }

            var commandText = (string)null;

            // Only a prefix and suffix test decides the path, so raw commands that happen to start
            // and end with those markers are handled as JSON.
            if (IsJsonObject(commands))
            {
                commandText = ApplySettings(commands, settings);
            }
            else
            {
                commandText = JoinLines(commands);
            }

            // The using block disposes the printer after either output branch, including when one
            // of them throws.
            using (var printer = new ZPLPrinter(licenseOwner, licenseKey))
            {
                // Dpi must be set before the label size lines, because they read printer.Dpi back.
                printer.AntiAlias = settings.GetAntiAlias();
                printer.Dpi = settings.GetDpi();
                printer.ForceLabelHeight = settings.GetForceLabelHeight();
                printer.ForceLabelWidth = settings.GetForceLabelWidth();
                printer.LabelBackColor = settings.GetLabelBackColor();
                // The stored size is scaled by Dpi, e.g. a height of 4 at 203 dpi gives 812.
                printer.LabelHeight = settings.GetLabelHeight() * printer.Dpi;
                printer.LabelWidth = settings.GetLabelWidth() * printer.Dpi;
                printer.RibbonColor = settings.GetRibbonColor();
                printer.CompressionQuality = settings.GetCompressionQuality();

                // Fonts and graphics are registered before ProcessCommands so the commands can
                // refer to them.
                if (!string.IsNullOrWhiteSpace(settings.GetFonts()))
                {
                    try
                    {
                        var fontsFolder = AppSettings.GetFontsFolder();

                        // Each entry is a parsed object; the cleaned file name locates the file in
                        // the fonts folder, but the uncleaned name is what the font is registered
                        // under. Missing files are skipped quietly. One bad entry ends the loop
                        // for all entries after it, is logged, and rendering still goes on.
                        foreach (Hashtable font in (ArrayList)DataParser.Parse(settings.GetFonts()))
                        {
                            var fileName = Dialogs.CleanFileName(font[StringLookup.Get(157799156)].ToString());

                            var fontPath = Path.Combine(fontsFolder, fileName);

                            if (File.Exists(fontPath))
                                printer.AddFont(font[StringLookup.Get(157799156)].ToString(), fontPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(StringLookup.Get(157800853) + ex.Message + StringLookup.Get(157800885) + ex.StackTrace);
                    }
                }

                if (!string.IsNullOrWhiteSpace(settings.GetGraphics()))
                {
                    try
                    {
                        var graphicsFolder = AppSettings.GetGraphicsFolder();

                        // Same rules as the font loop: the cleaned name finds the file, the raw
                        // name is used to register it, missing files are skipped and an error
                        // stops the remaining entries.
                        foreach (Hashtable graphic in (ArrayList)DataParser.Parse(settings.GetGraphics()))
                        {
                            var fileName = Dialogs.CleanFileName(graphic[StringLookup.Get(157799156)].ToString());

                            var graphicPath = Path.Combine(graphicsFolder, fileName);

                            if (File.Exists(graphicPath))
                                printer.AddGraphic(graphic[StringLookup.Get(157799156)].ToString(), graphicPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(StringLookup.Get(157800895) + ex.Message + StringLookup.Get(157800885) + ex.StackTrace);
                    }
                }

                // One output mode writes image files, any other value sends the images to a
                // printer.
                if (settings.GetOutputMode() == StringLookup.Get(157800544))
                {
                    // An unknown format name makes Enum.Parse throw; the outermost catch logs it
                    // and nothing is rendered.
                    printer.RenderOutputFormat = (RenderOutputFormat)Enum.Parse(typeof(RenderOutputFormat), settings.GetRenderFormat());

                    var images = printer.ProcessCommands(commandText, Encoding.GetEncoding(settings.GetCodePage()), false);

                    if (images != null && images.Count > 0)
                    {
                        var outputPath = settings.GetOutputPath();

                        try
                        {
                            var basePath = Dialogs.ResolveOutputPath(outputPath);

                            // A resolved path with this looked-up prefix is thrown as the
                            // exception message, so it takes the same dump-and-notify path as a
                            // write failure.
                            if (!basePath.StartsWith(StringLookup.Get(157800562)))
                            {
                                var directory = Path.GetDirectoryName(basePath);

                                // Only the parent folder is created; a bare file name with no
                                // directory part skips this step.
                                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                                {
                                    Directory.CreateDirectory(directory);
                                }
                            }
                            else
                            {
                                throw new Exception(basePath);
                            }

                            var count = images.Count;

                            // Index padding width comes from the image count: 12 images give 2
                            // digits, so files are numbered 00 to 11.
                            var digits = count.ToString().Length;

                            var fileName = (string)null;

                            for (int index = 0; index < count; index++)
                            {
                                // A single image gets just the base path plus the format
                                // extension, with no index.
                                if (count == 1)
                                {
                                    fileName = basePath + StringLookup.Get(157800449) + printer.RenderOutputFormat.ToString().ToLower();
                                }
                                else
                                {
                                    fileName = $"{basePath}{StringLookup.Get(157800704)}{index.ToString().PadLeft(digits, '0')}{StringLookup.Get(157800449)}{printer.RenderOutputFormat.ToString().ToLower()}";
                                }

                                // WriteAllBytes replaces any file already at that name.
                                File.WriteAllBytes(fileName, images[index]);

                                StatusReporter.Notify(Program.AppIdentifier, StringLookup.Get(157800457) + fileName, true);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The original input, not the flattened commandText, is dumped; a new
                            // GUID keeps each dump file name unique.
                            string dumpPath = Path.Combine(Path.GetTempPath(), Program.AppIdentifier + StringLookup.Get(157801662) +
                                Guid.NewGuid().ToString(StringLookup.Get(157800476)) + StringLookup.Get(157800484));

                            File.WriteAllText(dumpPath, commands);

                            Log.Error($"{StringLookup.Get(157800497)}{ex.Message}{StringLookup.Get(157800885)}{ex.StackTrace}{StringLookup.Get(157800646)}{dumpPath}");

                            StatusReporter.Notify(Program.AppIdentifier, StringLookup.Get(157800678), false);
                        }
                    }
                    else
                    {
                        string dumpPath = Path.Combine(Path.GetTempPath(), Program.AppIdentifier + StringLookup.Get(157801662) +
                            Guid.NewGuid().ToString(StringLookup.Get(157800476)) + StringLookup.Get(157800484));

                        File.WriteAllText(dumpPath, commands);

                        Log.Error(StringLookup.Get(157800583) + dumpPath);

                        StatusReporter.Notify(Program.AppIdentifier, StringLookup.Get(157801324), false);
                    }
                }
                else
                {
                    // Printing always renders PNG, whatever render format is stored.
                    printer.RenderOutputFormat = RenderOutputFormat.PNG;

                    var images = printer.ProcessCommands(commandText, Encoding.GetEncoding(settings.GetCodePage()), false);

                    if (images != null && images.Count > 0)
                    {
                        try
                        {
                            var installedPrinters = Utils.GetInstalledPrinters();

                            var printerName = settings.GetPrinterName();

                            // A named printer that is not installed falls back to the
                            // default-printer marker instead of failing.
                            if (printerName != StringLookup.Get(157801260))
                            {
                                var found = false;

                                foreach (var installedPrinter in installedPrinters)
                                {
                                    if (settings.GetPrinterName() == installedPrinter)
                                    {
                                        found = true;

                                        break;
                                    }
                                }

                                if (!found)
                                {
                                    printerName = StringLookup.Get(157801260);
                                }
                            }

                            var printerSettings = new PrinterSettings();

                            // The marker value, whether stored or substituted above, is what
                            // selects the system default printer.
                            printerSettings.UseDefaultPrinter = printerName == StringLookup.Get(157801260);

                            if (!printerSettings.UseDefaultPrinter)
                            {
                                printerSettings.PrinterName = printerName;

                                // USB communication is set only for a named printer, never for the
                                // default one.
                                printerSettings.Communication.CommunicationType = CommunicationType.USB;
                            }

                            using (var printJob = new WindowsPrintJob(printerSettings))
                            {
                                printJob.PrintImage(images, 1, string.Empty, -1d, -1d);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error(StringLookup.Get(157801274) + ex.Message + StringLookup.Get(157800885) + ex.StackTrace);
                        }
                    }
                    else
                    {
                        string dumpPath = Path.Combine(Path.GetTempPath(), Program.AppIdentifier + StringLookup.Get(157801662) +
                            Guid.NewGuid().ToString(StringLookup.Get(157800476)) + StringLookup.Get(157800484));

                        File.WriteAllText(dumpPath, commands);

                        Log.Error(StringLookup.Get(157801423) + dumpPath);

                        StatusReporter.Notify(Program.AppIdentifier, StringLookup.Get(157801324), false);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches failures anywhere above, including settings load, license setup, a bad
            // render format and encoding lookups.
            Log.Error(StringLookup.Get(157801392) + ex.Message + StringLookup.Get(157800885) + ex.StackTrace);
        }
    }

    /// <summary>
    /// Splits on three looked-up separators, drops empty pieces, trims only leading whitespace and
    /// joins the pieces with nothing between them, so "^XA" and "  ^FDHi" become "^XA^FDHi".
    /// Trailing whitespace stays. Where two separators match at the same spot, String.Split takes
    /// the one listed first.
    /// </summary>
    internal static string JoinLines(string commands)
    {
        var lines = commands.Split(new string[]
        {
            StringLookup.Get(157801853),
            StringLookup.Get(157801030),
            StringLookup.Get(157801038)
        }, StringSplitOptions.RemoveEmptyEntries);

        var builder = new StringBuilder();

        foreach (var line in lines)
        {
            builder.Append(line.TrimStart());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns the command text, or an empty string on any failure; PrintLabel then renders that
    /// empty text.
    /// </summary>
    internal static string ApplySettings(string json, AppSettings settings)
    {
        try
        {
            // Input that does not parse to an object, such as a JSON array, fails this cast and
            // lands in the outer catch, which dumps the input.
            var values = (Hashtable)DataParser.Parse(json);

            // Each override sits in its own try, so a value that fails to convert skips only that
            // setting and the rest still apply.
            try { if (values.ContainsKey(StringLookup.Get(157801046))) settings.SetDpi(Convert.ToSingle(values[StringLookup.Get(157801046)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801056))) settings.SetLabelWidth(Convert.ToSingle(values[StringLookup.Get(157801056)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801075))) settings.SetForceLabelWidth(Convert.ToBoolean(values[StringLookup.Get(157801075)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157800969))) settings.SetLabelHeight(Convert.ToSingle(values[StringLookup.Get(157800969)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157800987))) settings.SetForceLabelHeight(Convert.ToBoolean(values[StringLookup.Get(157800987)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801008))) settings.SetRibbonColor(Convert.ToString(values[StringLookup.Get(157801008)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801154))) settings.SetLabelBackColor(Convert.ToString(values[StringLookup.Get(157801154)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801170))) settings.SetAntiAlias(Convert.ToBoolean(values[StringLookup.Get(157801170)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801186))) settings.SetOutputMode(Convert.ToString(values[StringLookup.Get(157801186)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801201))) settings.SetOutputPath(Convert.ToString(values[StringLookup.Get(157801201)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801088))) settings.SetRenderFormat(Convert.ToString(values[StringLookup.Get(157801088)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801107))) settings.SetPrinterName(Convert.ToString(values[StringLookup.Get(157801107)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801121))) settings.SetCompressionQuality(Convert.ToInt32(values[StringLookup.Get(157801121)])); } catch { }
            try { if (values.ContainsKey(StringLookup.Get(157801144))) settings.SetCodePage(Convert.ToInt32(values[StringLookup.Get(157801144)])); } catch { }

            // A missing flag reads as null and Convert.ToBoolean turns it into false, so the
            // commands are taken as plain text. A missing commands entry is null, ToString throws,
            // and the error is logged with an empty result.
            try
            {
                var isBase64 = Convert.ToBoolean(values[StringLookup.Get(157795666)]);

                var zpl = values[StringLookup.Get(157795692)].ToString();

                if (!string.IsNullOrWhiteSpace(zpl))
                {
                    // Base64 text is decoded with the configured code page, which may itself have
                    // just been overridden above.
                    return JoinLines(isBase64
                        ? Encoding.GetEncoding(settings.GetCodePage()).GetString(Convert.FromBase64String(zpl))
                        : zpl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Fail while reading the commands of the JSON data: " + ex.Message);
            }
        }
        catch (Exception)
        {
            // Only a failed parse or cast gets here; errors while reading the commands are caught
            // by the inner block and write no dump.
            string dumpPath = Path.Combine(Path.GetTempPath(), Program.AppIdentifier + StringLookup.Get(157801662) +
                Guid.NewGuid().ToString(StringLookup.Get(157800476)) + StringLookup.Get(157800484));

            File.WriteAllText(dumpPath, json);

            Log.Error(StringLookup.Get(157795710) + dumpPath);
        }

        return string.Empty;
    }

    internal static bool IsJsonObject(string commands)
    {
        // Checks only a prefix and suffix without parsing; malformed content that passes still
        // reaches ApplySettings, whose catch handles it. A null argument throws here and is caught
        // by PrintLabel's outer handler.
        if (!commands.StartsWith(StringLookup.Get(157795643)))
        {
            return false;
        }

        return commands.EndsWith(StringLookup.Get(157795779));
    }
}
