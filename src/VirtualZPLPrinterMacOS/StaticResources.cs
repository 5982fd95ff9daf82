using System.Text;

namespace VirtualZPLPrinterMacOS
{
    /// <summary>
    /// The web pages and files the printer's server gives out. The pages hold the {PLACEHOLDERS}
    /// that Dispatch fills.
    /// </summary>
    class StaticResources
    {
        // Placeholder address: the product's web site is not part of this source.
        internal static readonly string PRODUCT_URL = "https://example.com/virtualzplprinter";

        private const string FAVICON_BASE64 = "AAABAAEAEBACAAEAAQCwAAAAFgAAACgAAAAQAAAAIAAAAAEAAQAAAAAAAAAAAAAAAAAAAAAAAgAAAAAAAAAAAAAA////AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAD/////////////////////////////////////////////////////////////////////////////////////";

        private const string CSS = """
            body { font-family: sans-serif; margin: 2em; color: #222; }
            h1 { font-size: 1.5em; }
            fieldset { margin-bottom: 1em; border: 1px solid #ccc; }
            label { display: inline-block; min-width: 12em; margin: .2em 0; }
            input, select, button { margin: .2em; }
            pre { background: #f4f4f4; padding: 1em; overflow: auto; }
            """;

        internal IEnumerable<SR> Contents { get; } = new[]
        {
            new SR("favicon.ico", "image/x-icon", FAVICON_BASE64),
            new SR("hiq.min.css", "text/css", Convert.ToBase64String(Encoding.UTF8.GetBytes(CSS)))
        };

        private const string PAGE_HEAD = """
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{NAME}</title>
            <link rel="icon" href="favicon.ico"><link rel="stylesheet" href="hiq.min.css"></head>
            <body>
            <h1>{NAME} <small>{VERSION}</small></h1>

            """;

        internal const string HTML_SETTINGS_PAGE = PAGE_HEAD + """
            <p><a href="{PRODUCT_URL}">{PRODUCT_URL}</a> <a href="help">Help</a> <a href="logs">Logs</a>
            <a id="BuyLicense" href="{PRODUCT_BUY_URL}" style="visibility:{BUY_LIC_VISIBLE}">Buy license</a></p>

            <fieldset><legend>Printer</legend>
            <label>Port</label><input id="Port" type="number" value="{Port}"><br>
            <label>Dpi</label><input id="Dpi" type="number" value="{Dpi}"><br>
            <label>Label width (inch)</label><input id="LabelWidth" value="{LabelWidth}">
            <input id="ForceLabelWidth" type="checkbox"> force<br>
            <label>Label height (inch)</label><input id="LabelHeight" value="{LabelHeight}">
            <input id="ForceLabelHeight" type="checkbox"> force<br>
            <label>Ribbon color</label><input id="RibbonColor" type="color" value="{RibbonColor}"><br>
            <label>Back color</label><input id="BackColor" type="color" value="{BackColor}"><br>
            <label>Antialias</label><input id="Antialias" type="checkbox"><br>
            <label>Commands encoding</label><select id="CmdEncoding">{CMD_ENCODINGS}</select><br>
            <button onclick="saveSettings()">Save</button></fieldset>

            <fieldset><legend>Action</legend>
            <label>Action</label><select id="Action"><option value="writetofile">Write to file</option><option value="printto">Print to printer</option></select><br>
            <label>File folder and name</label><input id="FileFolder" size="50"><br>
            <label>File format</label><select id="FileFormat"><option>PNG</option><option>PDF</option></select><br>
            <label>Compression quality</label><input id="CompressionQuality" type="number" value="{CompressionQuality}"><br>
            <label>Print to</label><select id="PrintTo"><option>Default</option>{PRINTERS}</select><br>
            <button onclick="saveAction()">Save</button></fieldset>

            <fieldset><legend>Fonts and graphics</legend>
            <label>Fonts</label><span id="Fonts"></span><br><input id="FontFiles" type="file" multiple>
            <button onclick="upload('setfonts', q('FontFiles').files)">Upload</button><button onclick="upload('setfonts', [])">Clear</button><br>
            <label>Graphics</label><span id="Graphics"></span><br><input id="GraphicFiles" type="file" multiple>
            <button onclick="upload('setgraphics', q('GraphicFiles').files)">Upload</button><button onclick="upload('setgraphics', [])">Clear</button></fieldset>

            <fieldset><legend>License</legend>
            <label>Device ID</label>{DeviceID}<br><label>User</label>{UserName}<br>
            <label>License key</label><input id="LicenseKey" size="50" value="{LicenseKey}">
            <button onclick="send('setlicense?LicenseKey=' + e(q('LicenseKey').value))">Save</button></fieldset>

            <script>
            function q(id) { return document.getElementById(id); }
            function e(value) { return encodeURIComponent(value); }
            function send(url, options) {
                fetch(url, options).then(function (r) { alert(r.ok ? 'Saved' : 'Error ' + r.status); if (r.ok) location.reload(); });
            }
            function saveSettings() {
                send('setsettings?Port=' + e(q('Port').value) + '&Dpi=' + e(q('Dpi').value) +
                    '&LabelWidth=' + e(q('LabelWidth').value) + '&ForceLabelWidth=' + q('ForceLabelWidth').checked +
                    '&LabelHeight=' + e(q('LabelHeight').value) + '&ForceLabelHeight=' + q('ForceLabelHeight').checked +
                    '&RibbonColor=' + e(q('RibbonColor').value) + '&BackColor=' + e(q('BackColor').value) +
                    '&Antialias=' + q('Antialias').checked + '&CmdEncoding=' + e(q('CmdEncoding').value));
            }
            function saveAction() {
                send('setaction?Action=' + e(q('Action').value) + '&FileFolder=' + e(q('FileFolder').value) +
                    '&FileFormat=' + e(q('FileFormat').value) + '&CompressionQuality=' + e(q('CompressionQuality').value) +
                    '&PrintTo=' + e(q('PrintTo').value));
            }
            // Body: per file a 4-byte big-endian length, then the file's bytes.
            async function upload(handler, files) {
                var parts = [];
                for (const file of files) {
                    const length = new Uint8Array(4);
                    new DataView(length.buffer).setUint32(0, file.size);
                    parts.push(length, new Uint8Array(await file.arrayBuffer()));
                }
                var names = JSON.stringify(Array.from(files).map(function (f) { return { name: f.name }; }));
                send(handler, { method: 'POST', headers: { 'X-File-Names': names }, body: new Blob(parts) });
            }
            q('ForceLabelWidth').checked = {ForceLabelWidth};
            q('ForceLabelHeight').checked = {ForceLabelHeight};
            q('Antialias').checked = {Antialias};
            q('CmdEncoding').value = '{CmdEncoding}';
            q('Action').value = '{Action}';
            q('FileFormat').value = '{FileFormat}';
            q('FileFolder').value = "{FileFolder}";
            q('PrintTo').value = "{PrintTo}";
            q('Fonts').textContent = {JsonCustomFonts}.map(function (f) { return f.name; }).join(', ');
            q('Graphics').textContent = {JsonCustomGraphics}.map(function (f) { return f.name; }).join(', ');
            </script>
            </body></html>
            """;

        internal const string HTML_LOGS_PAGE = PAGE_HEAD + """
            <p><a href="settings">Settings</a> <a href="help">Help</a> <a href="{PRODUCT_URL}">{PRODUCT_URL}</a></p>
            <label>Log file</label>
            <select onchange="location = 'logs?log=' + encodeURIComponent(this.value)">{LOGS_FILES}</select>
            <pre>{LOGS_ENTRIES}</pre>
            </body></html>
            """;

        internal const string HTML_HELP_PAGE = PAGE_HEAD + """
            <p><a href="settings">Settings</a> <a href="logs">Logs</a> <a href="{PRODUCT_URL}">{PRODUCT_URL}</a></p>
            <h2>Sending ZPL</h2>
            <p>Send ZPL commands to this printer's port over a raw TCP socket, for example
            <code>printf '^XA^FDHello^FS^XZ' | nc 127.0.0.1 &lt;port&gt;</code>, or print to the
            printer queue of the same name. Each label (<code>^XA ... ^XZ</code>) gives one page.</p>
            <p>Instead of raw commands, a JSON object can carry the commands and settings for one job:</p>
            <pre>{
              "zplCommands": "XlhBXkZESGVsbG9eRlNeWFo=",
              "isZplCommandsBase64": true,
              "zplCommandsCodePage": 850,
              "dpi": 203, "labelWidth": 4, "labelHeight": 6,
              "forceLabelWidth": false, "forceLabelHeight": false,
              "ribbonColor": "#000000", "backColor": "#ffffff", "antialias": false,
              "action": "writetofile", "fileFolder": "{Documents}/label_{Ticks}",
              "fileFormat": "PNG", "compressionQuality": 100, "printTo": "Default"
            }</pre>
            <p>A key left out keeps its saved setting.
            An action other than <code>writetofile</code> prints the labels as PDF to the printer
            named by <code>printTo</code>.</p>
            <h2>Output file names</h2>
            <p>The file folder and name is a template that must give an absolute path; the extension is
            added, and a page number when a job has several pages. Its placeholders:
            <code>{Documents}</code>, <code>{Desktop}</code>, <code>{AppData}</code>, <code>{Temp}</code>,
            <code>{Now}</code>, <code>{Year}</code>, <code>{Month}</code>, <code>{Day}</code>,
            <code>{Hour}</code>, <code>{Minute}</code>, <code>{Second}</code>, <code>{Ticks}</code>,
            <code>{Random}</code>, <code>{Guid}</code>, <code>{UserName}</code>, <code>{MachineName}</code>.</p>
            </body></html>
            """;
    }
}
