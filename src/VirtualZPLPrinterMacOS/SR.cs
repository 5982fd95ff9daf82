/*
 * Holds a file's name, MIME type and Base64-encoded content as three settable properties, set
 * together by the constructor.
 */
namespace VirtualZPLPrinterMacOS
{
    class SR
    {
        public SR(string fileName, string mimeType, string contentBase64)
        {
            MimeType = mimeType;
            ContentBase64 = contentBase64;

            FileName = fileName;
        }


        internal string FileName { get; set; }
        internal string MimeType { get; set; }
        internal string ContentBase64 { get; set; }
    }
}
