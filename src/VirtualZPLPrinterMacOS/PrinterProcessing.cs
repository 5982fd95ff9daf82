/*
 * Turns one received job into labels. The input is either raw ZPL or a JSON object whose fields
 * override settings for this job and carry the ZPL, which may be Base64-encoded. Process loads the
 * saved settings and derives the SDK license pair. It normalizes the commands through
 * ClearReceivedCommands, either directly or via ProcessPayloadReceivedCommands, which changes the
 * same Settings instance before the renderer is configured. It then either writes numbered output
 * files or sends a PDF to a printer. Failures are logged rather than thrown, and when rendering
 * produces nothing or file saving fails, the raw input is written to a temp .log file.
 */
using System.Collections;
using System.Text;

using Neodynamic.SDK.ZPLPrinter;
using Neodynamic.SDK.ZPLPrinter.Printing;
using RenderOutputFormat = Neodynamic.SDK.ZPLPrinter.RenderOutputFormat;

using Serilog;

namespace VirtualZPLPrinterMacOS
{
    /// <summary>
    /// Only static members and no fields, so nothing carries over between jobs and each call
    /// rereads the settings from disk.
    /// </summary>
    class PrinterProcessing
    {

        /// <summary>
        /// Entry point for one job; callers never see an exception because the outer catch logs
        /// everything. Overrides from a JSON payload live only in this local Settings instance,
        /// since nothing here calls Save.
        /// </summary>
        internal static void Process(string zplCommands)
        {
            try
            {
                Settings settings = Settings.FromFile();

                string licenseId = "";
                string licenseKey = settings.LicenseKey;
                // Splits a stored key of the form id-secret: "ABC-XYZ" gives license id
                // "VirtualZPLPrinterMac-ABC" and key "XYZ". With no dash, or a dash at index 0,
                // the whole text stays the key and the id is built from the hashed DeviceID. A
                // blank stored key leaves the id unset.
                if (!string.IsNullOrWhiteSpace(licenseKey))
                {
                    int delimiterIndex = licenseKey.IndexOf('-');
                    if (delimiterIndex > 0)
                    {
                        licenseId = "VirtualZPLPrinterMac-" + licenseKey.Substring(0, delimiterIndex);
                        licenseKey = licenseKey.Substring(delimiterIndex + 1);
                    }
                    else
                    {
                        licenseId = "VirtualZPLPrinterMac-DeviceId-" + settings.DeviceID;
                    }
                }

                #region Process ZPL commands
                string cleanZplCommands = null;

                // Only the first and last characters decide the format, so JSON with surrounding
                // whitespace goes down the plain-ZPL path. The payload path must run before the
                // printer is built, because it overwrites settings fields that the lines below
                // read.
                if (IsJsonPayload(zplCommands))
                {
                    cleanZplCommands = ProcessPayloadReceivedCommands(zplCommands, settings);
                }
                else
                {
                    cleanZplCommands = ClearReceivedCommands(zplCommands);
                }
                #endregion

                // Both output branches run inside this using block, so the printer is disposed
                // only after writing or printing finishes.
                using (Neodynamic.SDK.ZPLPrinter.ZPLPrinter zplPrinter = new Neodynamic.SDK.ZPLPrinter.ZPLPrinter(licenseId, licenseKey))
                {
                    zplPrinter.AntiAlias = settings.Antialias;
                    zplPrinter.Dpi = settings.Dpi;
                    zplPrinter.ForceLabelHeight = settings.ForceLabelHeight;
                    zplPrinter.ForceLabelWidth = settings.ForceLabelWidth;
                    zplPrinter.LabelBackColor = settings.BackColor;
                    // Width and height are multiplied by the printer's Dpi, which is why Dpi is
                    // assigned first; the defaults 4 by 6 at 203 dpi give 812 by 1218 dots.
                    zplPrinter.LabelHeight = settings.LabelHeight * zplPrinter.Dpi;
                    zplPrinter.LabelWidth = settings.LabelWidth * zplPrinter.Dpi;
                    zplPrinter.RibbonColor = settings.RibbonColor;
                    zplPrinter.CompressionQuality = settings.CompressionQuality;

                    #region Fonts
                    // Expects a JSON array of objects with a name field. Utils.CleanFileName turns
                    // each name into the file name looked up in the fonts folder, while AddFont
                    // receives the name as given. Entries whose file is absent are skipped. An
                    // exception, such as an entry without name, stops the remaining entries but
                    // rendering still goes on.
                    if (!string.IsNullOrWhiteSpace(settings.JsonCustomFonts))
                    {
                        try
                        {
                            string customFontsPath = Settings.GetFontsFolder;
                            ArrayList customFonts = (ArrayList)JSON.JsonDecode(settings.JsonCustomFonts);
                            foreach (Hashtable font in customFonts)
                            {
                                string fileName = Utils.CleanFileName(font["name"].ToString());
                                string fileAsPath = Path.Combine(customFontsPath, fileName);
                                if (File.Exists(fileAsPath))
                                {
                                    zplPrinter.AddFont(font["name"].ToString(), fileAsPath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error($"On loading custom fonts: {ex.Message} - {ex.StackTrace}");
                        }
                    }
                    #endregion


                    #region Graphics
                    // Same scheme as the fonts block, using the graphics folder and AddGraphic.
                    if (!string.IsNullOrWhiteSpace(settings.JsonCustomGraphics))
                    {
                        try
                        {
                            string customGraphicsPath = Settings.GetGraphicsFolder;
                            ArrayList customGraphics = (ArrayList)JSON.JsonDecode(settings.JsonCustomGraphics);
                            foreach (Hashtable graphic in customGraphics)
                            {
                                string fileName = Utils.CleanFileName(graphic["name"].ToString());
                                string fileAsPath = Path.Combine(customGraphicsPath, fileName);
                                if (File.Exists(fileAsPath))
                                {
                                    zplPrinter.AddGraphic(graphic["name"].ToString(), fileAsPath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Error($"On loading custom graphics: {ex.Message} - {ex.StackTrace}");
                        }
                    }
                    #endregion

                    #region renders Process commands and saves to file
                    // Exact, case-sensitive comparison; every other Action value falls through to
                    // the print branch.
                    if (settings.Action == "writetofile")
                    {
                        // Enum.Parse is case-sensitive here, so FileFormat must match a member
                        // name exactly. An unknown name throws into the outermost catch, which
                        // logs it without saving the input to a temp file.
                        zplPrinter.RenderOutputFormat = (RenderOutputFormat)Enum.Parse(typeof(RenderOutputFormat), settings.FileFormat);
                        List<byte[]> renderedByteBuffers = zplPrinter.ProcessCommands(cleanZplCommands, Encoding.GetEncoding(settings.CmdEncoding), false);
                        if (renderedByteBuffers != null && renderedByteBuffers.Count > 0)
                        {
                            string fileFolder = settings.FileFolder;
                            try
                            {
                                // ResolvePath reports failure by returning text that starts with
                                // Error:, which is thrown so the catch below logs it and saves the
                                // input. The resolved value is a path without extension, so only
                                // its parent directory is created.
                                string fileNameFolderResolved = Utils.ResolvePath(fileFolder);
                                if (!fileNameFolderResolved.StartsWith("Error:"))
                                {
                                    string outputFolder = Path.GetDirectoryName(fileNameFolderResolved);
                                    if (!string.IsNullOrEmpty(outputFolder) && !Directory.Exists(outputFolder))
                                    {
                                        Directory.CreateDirectory(outputFolder);
                                    }

                                }
                                else
                                {
                                    throw new Exception(fileNameFolderResolved);
                                }

                                // Index digits are padded to the width of the total count: 12
                                // outputs give suffixes _00 through _11. A single output gets no
                                // suffix, just the lower-cased format name as extension.
                                int totalImages = renderedByteBuffers.Count;
                                int totalImagesLen = totalImages.ToString().Length;

                                string fileName = null;
                                for (int i = 0; i < totalImages; i++)
                                {
                                    if (totalImages == 1)
                                    {
                                        fileName = fileNameFolderResolved + "." + zplPrinter.RenderOutputFormat.ToString().ToLower();
                                    }
                                    else
                                    {
                                        fileName = $"{fileNameFolderResolved}_{i.ToString().PadLeft(totalImagesLen, '0')}.{zplPrinter.RenderOutputFormat.ToString().ToLower()}";
                                    }

                                    // WriteAllBytes replaces any existing file of that name. If a
                                    // later write fails, files already written stay in place.
                                    File.WriteAllBytes(fileName, renderedByteBuffers[i]);

                                    SystemTools.ShowNotification(MainProgram.NAME, "File saved to " + fileName, true);
                                }
                            }

                            catch (Exception e)
                            {
                                // Saves the original input, not the cleaned commands, under a
                                // fresh GUID name so each failure gets its own file.
                                string savedPath = Path.Combine(Path.GetTempPath(), $"{MainProgram.NAME}-{Guid.NewGuid().ToString("N")}.log");
                                File.WriteAllText(savedPath, zplCommands);
                                Log.Error($"On WriteToFile: {e.Message} - {e.StackTrace} - ZPL Commands saved at {savedPath}");

                                SystemTools.ShowNotification(MainProgram.NAME, "Error on ZPL conversion!", false);
                            }
                        }
                        else
                        {
                            // An empty or null result means nothing was rendered; the raw input is
                            // kept for inspection and the user is notified.
                            string savedPath = Path.Combine(Path.GetTempPath(), $"{MainProgram.NAME}-{Guid.NewGuid().ToString("N")}.log");
                            File.WriteAllText(savedPath, zplCommands);
                            Log.Error($"On WriteToFile: The ZPL parsing and rendering did not produce any output! ZPL Commands saved at {savedPath}");

                            SystemTools.ShowNotification(MainProgram.NAME, "The ZPL parsing and rendering did not produce any output!", false);
                        }
                    }
                    #endregion

                    #region renders process commands and prints as PDF
                    else
                    {
                        // Printing always renders PDF, whatever FileFormat says.
                        zplPrinter.RenderOutputFormat = RenderOutputFormat.PDF;
                        List<byte[]> renderedByteBuffers = zplPrinter.ProcessCommands(cleanZplCommands, Encoding.GetEncoding(settings.CmdEncoding), false);
                        if (renderedByteBuffers != null && renderedByteBuffers.Count > 0)
                        {
                            try
                            {
                                string[] allPrinters = Neodynamic.SDK.ZPLPrinter.Printing.Utils.GetInstalledPrinters();
                                string printerName = settings.PrintTo;
                                // "Default" is a sentinel for the system default printer. Any
                                // other name must match an installed printer exactly
                                // (case-sensitive), or it quietly falls back to the default.
                                if (printerName != "Default")
                                {
                                    bool printerFound = false;
                                    foreach (string printer in allPrinters)
                                    {
                                        if (settings.PrintTo == printer)
                                        {
                                            printerFound = true;
                                            break;
                                        }
                                    }
                                    if (!printerFound)
                                    {
                                        printerName = "Default";
                                    }
                                }

                                PrinterSettings printerSettings = new PrinterSettings();
                                printerSettings.UseDefaultPrinter = printerName == "Default";
                                if (!printerSettings.UseDefaultPrinter)
                                {
                                    printerSettings.PrinterName = printerName;
                                    // Only a named printer gets a name and the InternetPrinting
                                    // communication type; the default printer is selected by the
                                    // flag alone.
                                    printerSettings.Communication.CommunicationType = CommunicationType.InternetPrinting;
                                }

                                using (var printJob = new UnixPrintJob(printerSettings))
                                {
                                    printJob.PrintPDF(renderedByteBuffers, 1);
                                }
                            }
                            catch (Exception e)
                            {
                                // Unlike the file branch, a print failure shows no notification
                                // and does not save the input.
                                Log.Error($"On PrintTo: {e.Message} - {e.StackTrace}");
                            }
                        }
                        else
                        {
                            string savedPath = Path.Combine(Path.GetTempPath(), $"{MainProgram.NAME}-{Guid.NewGuid().ToString("N")}.log");
                            File.WriteAllText(savedPath, zplCommands);
                            Log.Error($"On PrintTo: The ZPL parsing and rendering did not produce any output! ZPL Commands saved at {savedPath}");

                            SystemTools.ShowNotification(MainProgram.NAME, "The ZPL parsing and rendering did not produce any output!", false);
                        }
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Receives whatever escapes the inner handlers, such as a bad FileFormat, an
                // unknown code page or a null payload; the only result is a log entry.
                Log.Error($"On Processing: {ex.Message} - {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Joins the lines into one continuous string with leading indentation removed. "\r\n" is
        /// listed first so a CRLF pair splits once, and RemoveEmptyEntries drops blank lines;
        /// trailing spaces are kept. Example: "^XA\r\n  ^FO10,10\n\n^XZ" becomes "^XA^FO10,10^XZ".
        /// A null argument throws.
        /// </summary>
        internal static string ClearReceivedCommands(string zplCommands)
        {
            StringBuilder sb = new StringBuilder();

            string[] cmdLines = zplCommands.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string cmdLine in cmdLines)
            {
                sb.Append(cmdLine.TrimStart());
            }
            return sb.ToString(); ;
        }

        /// <summary>
        /// Applies the payload's camelCase fields to the caller's Settings object, then returns the
        /// cleaned ZPL from zplCommands. Returns an empty string when the commands are blank or
        /// unreadable, or when the JSON cannot be handled.
        /// </summary>
        internal static string ProcessPayloadReceivedCommands(string zplCommands, Settings settings)
        {
            try
            {
                Hashtable jsonPayload = (Hashtable)JSON.JsonDecode(zplCommands);
                #region get params and apply to Settings

                // Each field has its own try, so one bad value leaves that setting unchanged and
                // the rest still apply. The ContainsKey guard means an absent field keeps the
                // saved value, unlike in FromHashtable.
                try { if (jsonPayload.ContainsKey("dpi")) settings.Dpi = Convert.ToSingle(jsonPayload["dpi"]); } catch { }
                try { if (jsonPayload.ContainsKey("labelWidth")) settings.LabelWidth = Convert.ToSingle(jsonPayload["labelWidth"]); } catch { }
                try { if (jsonPayload.ContainsKey("forceLabelWidth")) settings.ForceLabelWidth = Convert.ToBoolean(jsonPayload["forceLabelWidth"]); } catch { }
                try { if (jsonPayload.ContainsKey("labelHeight")) settings.LabelHeight = Convert.ToSingle(jsonPayload["labelHeight"]); } catch { }
                try { if (jsonPayload.ContainsKey("forceLabelHeight")) settings.ForceLabelHeight = Convert.ToBoolean(jsonPayload["forceLabelHeight"]); } catch { }
                try { if (jsonPayload.ContainsKey("ribbonColor")) settings.RibbonColor = Convert.ToString(jsonPayload["ribbonColor"]); } catch { }
                try { if (jsonPayload.ContainsKey("backColor")) settings.BackColor = Convert.ToString(jsonPayload["backColor"]); } catch { }
                try { if (jsonPayload.ContainsKey("antialias")) settings.Antialias = Convert.ToBoolean(jsonPayload["antialias"]); } catch { }
                try { if (jsonPayload.ContainsKey("action")) settings.Action = Convert.ToString(jsonPayload["action"]); } catch { }
                try { if (jsonPayload.ContainsKey("fileFolder")) settings.FileFolder = Convert.ToString(jsonPayload["fileFolder"]); } catch { }
                try { if (jsonPayload.ContainsKey("fileFormat")) settings.FileFormat = Convert.ToString(jsonPayload["fileFormat"]); } catch { }
                try { if (jsonPayload.ContainsKey("printTo")) settings.PrintTo = Convert.ToString(jsonPayload["printTo"]); } catch { }
                // Goes through the CompressionQuality setter, so 0 or a negative value becomes 1.
                try { if (jsonPayload.ContainsKey("compressionQuality")) settings.CompressionQuality = Convert.ToInt32(jsonPayload["compressionQuality"]); } catch { }
                // Must be applied before the commands are read, because a Base64 payload is
                // decoded with this code page.
                try { if (jsonPayload.ContainsKey("zplCommandsCodePage")) settings.CmdEncoding = Convert.ToInt32(jsonPayload["zplCommandsCodePage"]); } catch { }

                try
                {
                    // A missing isZplCommandsBase64 converts from null to false. A missing
                    // zplCommands makes ToString throw, which is logged here and leads to the
                    // empty result.
                    bool isZplEncoded = Convert.ToBoolean(jsonPayload["isZplCommandsBase64"]);
                    string jsonZplCommands = jsonPayload["zplCommands"].ToString();
                    if (!string.IsNullOrWhiteSpace(jsonZplCommands))
                    {
                        return ClearReceivedCommands(isZplEncoded ? Encoding.GetEncoding(settings.CmdEncoding).GetString(Convert.FromBase64String(jsonZplCommands)) : jsonZplCommands);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"On JSON payload: Error on reading the ZPL commands: {ex.Message}");
                }
                #endregion
            }
            catch (Exception)
            {
                // Reached when decoding throws or the result is not a JSON object, so the
                // Hashtable cast fails; the raw payload is kept in a temp file.
                string savedPath = Path.Combine(Path.GetTempPath(), $"{MainProgram.NAME}-{Guid.NewGuid().ToString("N")}.log");
                File.WriteAllText(savedPath, zplCommands);
                Log.Error($"On JSON payload: Error on processing JSON, saved at {savedPath}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Shape test on the first and last characters only, with no JSON validation: " {}" with a
        /// leading space returns false. A null payload throws.
        /// </summary>
        internal static bool IsJsonPayload(string payload)
        {
            return payload.StartsWith("{") && payload.EndsWith("}");
        }
    }
}
