// Stand-in for the maker's ShellInterop library: only the members this project calls.
// A plain stand-in for the Windows shell's thumbnail and icon extractors: there is no shell
// here, so every extractor finds nothing and returns null, as the shell does for a file it
// cannot render.
using System.Windows.Media;

namespace ShellInterop
{
    public static class Shell
    {
        // IShellItemImageFactory::GetImage for path with SIIGBF flags; null: no shell here.
        public static ImageSource GetThumbnailFromIShellItemImageFactory(string path, int flags)
        {
            return null;
        }

        // The file's IThumbnailProvider thumbnail; null: no shell here.
        public static ImageSource GetThumbnailFromIThumbnailProvider(string path)
        {
            return null;
        }

        // The file's IExtractImage thumbnail; null: no shell here.
        public static ImageSource GetThumbnailFromIExtractImage(string path)
        {
            return null;
        }

        // The file's IExtractIcon icon; null: no shell here.
        public static ImageSource GetThumbnailFromIExtractIcon(string path)
        {
            return null;
        }
    }
}
