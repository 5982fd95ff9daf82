/*
 * Renders a ZPL command payload to images with the ZPLPrinter library, then either writes the
 * images to files or sends them to a Windows printer, depending on the action setting. PrintZpl
 * loads the settings and unwraps the payload. When IsJsonWrapped sees braces it uses
 * ApplyJsonSettings, which may also override settings on the same in-memory object for this job;
 * otherwise it uses JoinLines. The renderer is then configured from those settings, and it
 * registers any custom fonts and graphics listed as JSON in the settings. When rendering yields
 * nothing or output fails, the raw payload is saved to a temp file, logged and reported through a
 * notification.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Neodynamic.SDK.ZPLPrinter;
using Serilog;

internal sealed class LabelPrintService
{

    /// <summary>
    /// Handles one print job end to end. The outer catch logs every exception, so callers never see
    /// a failure from this method.
    /// </summary>
    internal static void PrintZpl(string zplCommands)
    {
        try
        {
            var appConfig = AppSettings.Load();
            // The owner stays empty and the key stays as read when the stored text is blank.
            var licenseOwner = string.Empty;
            var licenseKey = appConfig.ReadConfigText();
            if (!string.IsNullOrWhiteSpace(licenseKey))
            {
                // A dash at index 0 doesn't count, because the check is greater than zero. For
                // example, "ab-cd" gives key "cd" and an owner ending in "ab". With no usable
                // dash, the whole text stays the key and the owner ends in the machine id.
                var separatorIndex = licenseKey.IndexOf('-');
                if (separatorIndex > 0)
                {
                    licenseOwner = StringDecoder.Decode(2077291184) + licenseKey.Substring(0, separatorIndex);
                    licenseKey = licenseKey.Substring(separatorIndex + 1);
                }
                else
                    licenseOwner = StringDecoder.Decode(2077291164) + appConfig.ComputeMachineId();
            }

            // try to decode (if encoded)
            string zplCmds = null;               
            // This must run before the renderer properties below are set, because
            // ApplyJsonSettings can change values on appConfig that those lines then read.
            if(IsJsonWrapped(zplCommands))
                zplCmds = ApplyJsonSettings(zplCommands, appConfig);
            else
                zplCmds = JoinLines(zplCommands);

            // The using declaration disposes the renderer when the method leaves the try block,
            // whichever branch ran.
            using var zplPrinter = new Neodynamic.SDK.ZPLPrinter.ZPLPrinter(licenseOwner, licenseKey);

            zplPrinter.AntiAlias = appConfig.GetAntiAlias();
            zplPrinter.Dpi = appConfig.GetDpi();
            zplPrinter.ForceLabelHeight = appConfig.GetForceLabelHeight();
            zplPrinter.ForceLabelWidth = appConfig.GetForceLabelWidth();
            zplPrinter.LabelBackColor = appConfig.GetLabelBackColor();
            // This reads zplPrinter.Dpi, so it must come after the Dpi assignment. The stored size
            // is scaled by DPI: for example, 4 at 203 DPI becomes 812.
            zplPrinter.LabelHeight = appConfig.GetLabelHeight() * zplPrinter.Dpi;
            zplPrinter.LabelWidth = appConfig.GetLabelWidth() * zplPrinter.Dpi;
            zplPrinter.RibbonColor =  appConfig.GetRibbonColor();
            zplPrinter.CompressionQuality = appConfig.GetCompressionQuality();


            //register fonts
            if (!string.IsNullOrWhiteSpace(appConfig.GetJsonCustomFonts()))
            {
                // A bad font list is only logged, so printing still goes ahead without the
                // remaining fonts.
                try
                {
                    var fontsPath = AppSettings.GetBackupDirectory();
                    // Each array element must be an object with a FileName key. A different shape
                    // throws, and the rest of the list is skipped.
                    var fontsArray = (ArrayList)JSON.JsonDecode(appConfig.GetJsonCustomFonts());
                    foreach (Hashtable font in fontsArray)
                    {
                        // The sanitized name only builds the lookup path; AddFont receives the
                        // FileName value exactly as listed. Missing files are skipped silently.
                        var fileName = SystemHelper.SanitizeFileName(font["FileName"].ToString());
                        var fontFilePath = Path.Combine(fontsPath, fileName);
                        if(File.Exists(fontFilePath))
                            zplPrinter.AddFont(font["FileName"].ToString(), fontFilePath);
                    }
                }
                catch (Exception ex)
                { 
                    Log.Error("Fail while loading fonts from Settings.json: " + ex.Message + ". Details: " + ex.StackTrace);
                }
            }

            //register graphics
            if (!string.IsNullOrWhiteSpace(appConfig.GetJsonCustomGraphics()))
            {
                try
                {
                    // Graphics are looked up in a different directory from fonts, but by the same
                    // sanitize-and-check rule.
                    var graphicsPath = AppSettings.GetReportDirectory();
                    var graphicsArray = (ArrayList)JSON.JsonDecode(appConfig.GetJsonCustomGraphics());
                    foreach (Hashtable gg in graphicsArray)
                    {
                        var fileName = SystemHelper.SanitizeFileName(gg["FileName"].ToString());
                        var graphicFilePath = Path.Combine(graphicsPath, fileName);
                        if (File.Exists(graphicFilePath))
                            zplPrinter.AddGraphic(gg["FileName"].ToString(), graphicFilePath);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Fail while loading graphics from Settings.json: " + ex.Message + ". Details: " + ex.StackTrace);
                }
            }

            // Only one stored action value selects file output. Every other action, including an
            // empty one, falls through to printing.
            if(appConfig.GetAction() == StringDecoder.Decode(2077291310))
            {
                // Enum.Parse is case-sensitive and throws on an unknown format name. Like
                // GetEncoding below, it sits outside the inner try, so such errors reach the outer
                // catch and no payload file is saved.
                zplPrinter.RenderOutputFormat = (RenderOutputFormat)Enum.Parse(typeof(RenderOutputFormat), appConfig.GetFileFormat());
                var imgs = zplPrinter.ProcessCommands(zplCmds, Encoding.GetEncoding(appConfig.GetCmdEncoding()), false);

                if (imgs != null && imgs.Count > 0)
                {
                    var imgFileName = appConfig.GetFileFolder();
                    try
                    {
                        // A path starting with two backslashes is thrown with the path as its
                        // message, which routes it to the catch that saves the payload.
                        var outputPath = SystemHelper.BuildOutputPath(imgFileName);
                        if (!outputPath.StartsWith("\\\\"))
                        {
                            var outputDir = Path.GetDirectoryName(outputPath);
                            if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                                Directory.CreateDirectory(outputDir);
                        }
                        else
                            throw new Exception(outputPath);

                        
                        var totalImages = imgs.Count;
                        // The index is zero-padded to the digit count of the total. For example,
                        // 12 images give name_00 through name_11, while a single image gets no
                        // index. The extension is the lowercased format name.
                        var prefixLen = totalImages.ToString().Length;
                        var outputFilePath = "";
                        
                        for (int i = 0; i < totalImages; i++)
                        {
                            if(totalImages == 1)
                                outputFilePath = $"{outputPath}.{zplPrinter.RenderOutputFormat.ToString().ToLower()}";
                            else
                                outputFilePath = $"{outputPath}_{i.ToString().PadLeft(prefixLen, '0')}.{zplPrinter.RenderOutputFormat.ToString().ToLower()}";
   
                            // WriteAllBytes replaces any existing file with the same name.
                            File.WriteAllBytes(outputFilePath, imgs[i]);
                            StatusNotifier.Notify(Program.AppName, "Rendered file: " + outputFilePath, true);
                        }
                    }
                    catch (Exception ex)
                    {
                       
                        //save printer data in case there's an error, so we can debug it later
                        var filePath = Path.Combine(Path.GetTempPath(), Program.AppName + "_FailedPrintData_" + Guid.NewGuid().ToString("B") + ".txt");
                        // The original, still-wrapped payload is saved, so the file shows exactly
                        // what was received.
                        File.WriteAllText(filePath, zplCommands);

                        var errorMessage = $"{StringDecoder.Decode(2077291357)}{ex.Message}. Details: {ex.StackTrace}{StringDecoder.Decode(2077291332)}{filePath}";
                        Log.Error(errorMessage);
                        StatusNotifier.Notify(Program.AppName, StringDecoder.Decode(2077291428), false);
                    }
                }
                else
                {
                    // A null or empty render result is treated as a failure: the payload is saved
                    // and a failure notification is shown.
                    var filePath = Path.Combine(Path.GetTempPath(), Program.AppName + "_FailedPrintData_" + Guid.NewGuid().ToString("B") + ".txt");
                    File.WriteAllText(filePath, zplCommands);
                    Log.Error(StringDecoder.Decode(2077291395) + filePath);
                    StatusNotifier.Notify(Program.AppName, StringDecoder.Decode(2077290522), false);
                }
            }
            else
            {
                // Printing always renders EMF, whatever output format the settings name.
                zplPrinter.RenderOutputFormat = RenderOutputFormat.Emf;
                var imgs = zplPrinter.ProcessCommands(zplCmds, Encoding.GetEncoding(appConfig.GetCmdEncoding()), false);

                if (imgs != null && imgs.Count > 0)
                {
                    try
                    {
                        //check if exists Printer is installed and accesible to send print job
                        string[] localPrinters = Neodynamic.SDK.ZPLPrinter.Printing.Utils.GetInstalledPrinters();
                        var printerName = appConfig.GetPrintTo();
                        // This compares against a stored value that means the default printer. A
                        // configured name not found among the installed printers is replaced by
                        // that value, which makes UseDefaultPrinter true below.
                        if (printerName != StringDecoder.Decode(2077290586))
                        {
                            var chkPrinter = false;
                            foreach (var pn in localPrinters)
                            {
                                if (appConfig.GetPrintTo() == pn)
                                {
                                    chkPrinter = true;
                                    break;
                                }
                            }

                            if (!chkPrinter)//printer not found, revert to default printer
                                printerName = StringDecoder.Decode(2077290586);
                        }

                        //send print job to Windows printing system
                        var printerSettings = new Neodynamic.SDK.ZPLPrinter.Printing.PrinterSettings();
                        // This matches the print job's DPI to the DPI the images were rendered at.
                        printerSettings.Dpi = zplPrinter.Dpi;
                        printerSettings.UseDefaultPrinter = (printerName == StringDecoder.Decode(2077290586));
                        if(!printerSettings.UseDefaultPrinter) {
                            printerSettings.PrinterName = printerName;
                            printerSettings.Communication.CommunicationType = Neodynamic.SDK.ZPLPrinter.Printing.CommunicationType.Local;
                        }

                        var winPrintJob = new Neodynamic.SDK.ZPLPrinter.Printing.WindowsPrintJob(printerSettings);
                        using (winPrintJob)
                        {
                            // All rendered pages go in one call, and the job is disposed when the
                            // using block ends.
                            winPrintJob.PrintImage(imgs, 1, string.Empty, -1, -1);
                        }

                    }
                    catch (Exception ex)
                    {
                        // Print failures are only logged: unlike the file branch, no payload is
                        // saved and no notification appears.
                        Log.Error("Fail while processing or printing the commands: " + ex.Message + ". Details: " + ex.StackTrace);
                    }
                }
                else
                {
                    var filePath = Path.Combine(Path.GetTempPath(), Program.AppName + "_FailedPrintData_" + Guid.NewGuid().ToString("B") + ".txt");
                    File.WriteAllText(filePath, zplCommands);
                    Log.Error(StringDecoder.Decode(2077290683) + filePath);
                    StatusNotifier.Notify(Program.AppName, StringDecoder.Decode(2077290522), false);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Fail while processing Dispatsched a command by Zebra printer Library: " + ex.Message + ". Details: " + ex.StackTrace);
        }
    }

    /// <summary>
    /// Splits on any line ending, drops empty lines, trims leading whitespace and concatenates with
    /// no separator. For example, "^XA\r\n  ^FO10\n\n^XZ" becomes "^XA^FO10^XZ". Trailing spaces on
    /// a line are kept.
    /// </summary>
    internal static string JoinLines(string printerData)
    {
        var payload = printerData.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        StringBuilder strBuilder;
        var zplCmds = new StringBuilder();

        // Both variables refer to the same builder instance.
        strBuilder = zplCmds;
        foreach (var cmd in payload)
        {
            //and now building back printer data payload
            strBuilder.Append(cmd.TrimStart());
        }

        return strBuilder.ToString();
    }


    /// <summary>
    /// Copies each recognized key of the JSON object into config through its setter, each in its
    /// own try, so a bad value skips only that key. Save is never called here. The result is the
    /// cleaned command text, or empty on any failure.
    /// </summary>
    internal static string ApplyJsonSettings(string printerData, AppSettings config)
    {
        //check if encoded data
        try
        {
            // A decode error or a non-object result makes the cast fail into the outer catch,
            // which saves the raw payload.
            Hashtable zplCmdsDataParams = (Hashtable)JSON.JsonDecode(printerData);
            try
            {
                if (zplCmdsDataParams.ContainsKey("Dpi"))
                    config.SetDpi(Convert.ToSingle(zplCmdsDataParams["Dpi"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("LabelWidth"))
                    config.SetLabelWidth(Convert.ToSingle(zplCmdsDataParams["LabelWidth"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("ForceLabelWidth"))
                    config.SetForceLabelWidth(Convert.ToBoolean(zplCmdsDataParams["ForceLabelWidth"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("LabelHeight"))
                    config.SetLabelHeight(Convert.ToSingle(zplCmdsDataParams["LabelHeight"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("ForceLabelHeight"))
                    config.SetForceLabelHeight(Convert.ToBoolean(zplCmdsDataParams["ForceLabelHeight"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("LabelBackColor"))
                    config.SetLabelBackColor(Convert.ToString(zplCmdsDataParams["LabelBackColor"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("RibbonColor"))
                    config.SetRibbonColor(Convert.ToString(zplCmdsDataParams["RibbonColor"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("AntiAlias"))
                    config.SetAntiAlias(Convert.ToBoolean(zplCmdsDataParams["AntiAlias"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey(StringDecoder.Decode(2077290912)))
                    config.SetAction(Convert.ToString(zplCmdsDataParams[StringDecoder.Decode(2077290912)]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("CompressionQuality"))
                    config.SetCompressionQuality(Convert.ToInt32(zplCmdsDataParams["CompressionQuality"]));
            }
            catch { }

            try
            {
                // The code page set here is the one used below to decode Base64 commands, so this
                // must stay before the Commands step.
                if (zplCmdsDataParams.ContainsKey("ParserEncoding"))
                    config.SetCmdEncoding(Convert.ToInt32(zplCmdsDataParams["ParserEncoding"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("OutputImageFilename"))
                    config.SetFileFolder(Convert.ToString(zplCmdsDataParams["OutputImageFilename"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("OutputImageFormat"))
                    config.SetFileFormat(Convert.ToString(zplCmdsDataParams["OutputImageFormat"]));
            }
            catch { }

            try
            {
                if (zplCmdsDataParams.ContainsKey("OutputPrinterName"))
                    config.SetPrintTo(Convert.ToString(zplCmdsDataParams["OutputPrinterName"]));
            }
            catch { }

            try
            {
                // A missing Encoded key converts to false. A missing Commands key throws on
                // ToString, is logged, and the method returns empty.
                bool encode = Convert.ToBoolean(zplCmdsDataParams["Encoded"]);
                var encodedCmds = zplCmdsDataParams["Commands"].ToString();
                // Whitespace-only commands fall through to the empty-string return.
                if (!string.IsNullOrWhiteSpace(encodedCmds))
                {
                    var decodedCmds = encode ? Encoding.GetEncoding(config.GetCmdEncoding()).GetString(Convert.FromBase64String(encodedCmds)) : encodedCmds;
                    var cleanedCmds = JoinLines(decodedCmds);
                    return cleanedCmds;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Fail while reading the commands of the JSON data: " + ex.Message);
            }
        }
        catch(Exception)
        {
            var filePath = Path.Combine(Path.GetTempPath(), Program.AppName + "_FailedPrintData_" + Guid.NewGuid().ToString("B") + ".txt");
            File.WriteAllText(filePath, printerData);
            Log.Error("Fail during decoding data provided to virtual printer. Print job raw data saved in " + filePath);
        }

        return string.Empty;
    }

    /// <summary>
    /// Only the first and last characters are checked, with no trimming, so a trailing newline
    /// makes JSON be treated as raw ZPL.
    /// </summary>
    internal static bool IsJsonWrapped(string cmds)
    {
        //check if encoded data
        return cmds.StartsWith("{") && cmds.EndsWith("}");
    }
}
