// Stand-in for the shipped build's string table. The real program keeps these strings encrypted
// and their table is not part of this source; they are not decoded here. Each id comes back as
// its own decimal text, so 2077291551 gives "2077291551". Jobs that depend on the content of such
// a string (a URL, a format, a command-line word) do not work with this stand-in.
internal static class StringDecoder
{
    internal static string Decode(int id)
    {
        return id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
