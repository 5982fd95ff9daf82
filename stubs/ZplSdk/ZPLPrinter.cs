// Stand-in for the commercial ZPL rendering SDK (namespace Neodynamic.SDK.ZPLPrinter), which is
// not served by any package registry. It holds only the members the two printer programs call.
// It does not interpret ZPL: every ^XA ... ^XZ label becomes one blank page of LabelWidth x
// LabelHeight dots filled with LabelBackColor. It accepts no licence, so every page is marked
// "Trial". PNG and PDF are written by hand; Emf pages come out as PNG (no vector output here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Neodynamic.SDK.ZPLPrinter
{
    public enum RenderOutputFormat
    {
        PNG,
        PDF,
        Emf
    }

    public sealed class ZPLPrinter : IDisposable
    {
        private readonly Dictionary<string, string> fonts = new Dictionary<string, string>();
        private readonly Dictionary<string, string> graphics = new Dictionary<string, string>();

        public ZPLPrinter(string licenseOwner, string licenseKey)
        {
            // No key is valid for the stand-in: it always renders in trial mode.
        }

        public bool AntiAlias { get; set; }
        public float Dpi { get; set; } = 203;
        public bool ForceLabelHeight { get; set; }
        public bool ForceLabelWidth { get; set; }
        public string LabelBackColor { get; set; } = "#ffffff";
        public float LabelHeight { get; set; } = 1218;
        public float LabelWidth { get; set; } = 812;
        public string RibbonColor { get; set; } = "#000000";
        public int CompressionQuality { get; set; } = 100;
        public RenderOutputFormat RenderOutputFormat { get; set; } = RenderOutputFormat.PNG;

        public void AddFont(string name, string path)
        {
            fonts[name] = path;
        }

        public void AddGraphic(string name, string path)
        {
            graphics[name] = path;
        }

        /// <summary>
        /// One page per ^XA ... ^XZ label in <paramref name="commands"/>; the last two arguments
        /// are accepted and not used by the stand-in.
        /// </summary>
        public List<byte[]> ProcessCommands(string commands, Encoding encoding, bool unused)
        {
            var pages = new List<byte[]>();
            int width = Math.Max(1, (int)Math.Round(LabelWidth));
            int height = Math.Max(1, (int)Math.Round(LabelHeight));
            byte[] color = ParseColor(LabelBackColor);
            foreach (Match label in Regex.Matches(commands ?? string.Empty, @"\^XA.*?\^XZ", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                pages.Add(RenderOutputFormat == RenderOutputFormat.PDF
                    ? Pdf(width * 72f / Dpi, height * 72f / Dpi, color)
                    : Png(width, height, color));
            }
            return pages;
        }

        public void Dispose()
        {
        }

        private static byte[] ParseColor(string color)
        {
            var rgb = new byte[] { 255, 255, 255 };
            string hex = (color ?? string.Empty).TrimStart('#');
            if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
            {
                rgb[0] = (byte)(value >> 16);
                rgb[1] = (byte)(value >> 8);
                rgb[2] = (byte)value;
            }
            return rgb;
        }

        private static byte[] Png(int width, int height, byte[] rgb)
        {
            var row = new byte[1 + width * 3];
            for (int x = 0; x < width; x++)
                Buffer.BlockCopy(rgb, 0, row, 1 + x * 3, 3);

            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            uint a = 1, b = 0;
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true))
            {
                for (int y = 0; y < height; y++)
                {
                    deflate.Write(row, 0, row.Length);
                    foreach (byte c in row)
                    {
                        a = (a + c) % 65521;
                        b = (b + a) % 65521;
                    }
                }
            }
            WriteUInt(zlib, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteUInt(header, (uint)width);
            WriteUInt(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "tEXt", Encoding.ASCII.GetBytes("Comment\0Trial"));
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typeAndData = Encoding.ASCII.GetBytes(type);
            Array.Resize(ref typeAndData, 4 + data.Length);
            Buffer.BlockCopy(data, 0, typeAndData, 4, data.Length);
            WriteUInt(png, (uint)data.Length);
            png.Write(typeAndData, 0, typeAndData.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte c in typeAndData)
            {
                crc ^= c;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteUInt(png, crc ^ 0xFFFFFFFF);
        }

        private static void WriteUInt(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        private static byte[] Pdf(float width, float height, byte[] rgb)
        {
            string w = width.ToString("0.##", CultureInfo.InvariantCulture), h = height.ToString("0.##", CultureInfo.InvariantCulture);
            string fill = string.Join(" ", Array.ConvertAll(rgb, c => (c / 255f).ToString("0.###", CultureInfo.InvariantCulture)));
            string content = $"{fill} rg 0 0 {w} {h} re f 0.5 g BT /F1 12 Tf 4 4 Td (Trial) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
