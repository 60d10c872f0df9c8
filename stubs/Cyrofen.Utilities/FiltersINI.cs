// Stand-in for the maker's Cyrofen.Utilities library: only the members this project calls.
using System.Collections.ObjectModel;

namespace Cyrofen.Utilities
{
    // The host's import filters, split into the extensions (with their dot) of bitmap and of
    // vector formats.
    public static class FiltersINI
    {
        private static readonly ReadOnlyCollection<string> s_BitmapFormats = new ReadOnlyCollection<string>(new[]
        {
            ".bmp", ".dib", ".rle", ".gif", ".jpg", ".jpeg", ".jpe", ".jfif", ".jp2", ".j2k", ".png",
            ".tif", ".tiff", ".tga", ".pcx", ".psd", ".ico", ".cur", ".wbmp", ".wdp", ".hdp", ".jxr",
            ".webp", ".heic", ".raw", ".dng", ".cr2", ".crw", ".nef", ".orf", ".arw", ".pef", ".raf",
            ".rw2", ".srf", ".sr2", ".erf", ".mrw",
        });

        private static readonly ReadOnlyCollection<string> s_VectorFormats = new ReadOnlyCollection<string>(new[]
        {
            ".ai", ".eps", ".ps", ".pdf", ".svg", ".svgz", ".wmf", ".emf", ".cgm", ".dxf", ".dwg",
            ".plt", ".hgl", ".cmx", ".vsd", ".wpg", ".pct",
        });

        public static ReadOnlyCollection<string> BitmapFormats { get { return s_BitmapFormats; } }

        public static ReadOnlyCollection<string> VectorFormats { get { return s_VectorFormats; } }
    }
}
