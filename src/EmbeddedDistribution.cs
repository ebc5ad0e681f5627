namespace FoxTerm
{
    /// <summary>
    /// The terminal page (src/Terminal) and the xterm.js files it loads, embedded in the program and
    /// served to the terminal view at https://foxterm.local/.
    /// </summary>
    internal static class EmbeddedDistribution
    {
        private const string Origin = "https://foxterm.local/";

        /// <summary>
        /// The embedded file for a path under https://foxterm.local/ (a query or fragment is
        /// ignored), with its content type; null for any other address or an unknown path.
        /// </summary>
        internal static Stream OpenTerminalAsset(string uri, out string contentType)
        {
            contentType = "text/plain";
            if (uri == null || !uri.StartsWith(Origin, StringComparison.Ordinal)) { return null; }
            string path = uri.Substring(Origin.Length).Split('?', '#')[0];
            Stream asset = path.Length == 0 || path.Contains("/") ? null : typeof(EmbeddedDistribution).Assembly
                .GetManifestResourceStream("Terminal/" + path);
            if (asset == null) { return null; }
            switch (Path.GetExtension(path))
            {
                case ".html": contentType = "text/html; charset=utf-8"; break;
                case ".js": contentType = "text/javascript; charset=utf-8"; break;
                case ".css": contentType = "text/css; charset=utf-8"; break;
            }
            return asset;
        }
    }
}
