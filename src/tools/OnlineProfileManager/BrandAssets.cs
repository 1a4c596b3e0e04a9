/*
 * Loads the embedded icon and PNG logo once, on first use of the class, and keeps them in static
 * fields.
 */
using System.IO;
using System.Drawing;

namespace OnlineProfileManager
{
    static class BrandAssets
    {
        static Icon LoadIcon()
        {
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("AppIcon.ico"))
            using (Icon loaded = new Icon(stream)) { return (Icon)loaded.Clone(); }
        }

        static Bitmap LoadLogo()
        {
            using (Stream stream = typeof(BrandAssets).Assembly.GetManifestResourceStream("AppIcon.png"))
            using (Bitmap loaded = new Bitmap(stream)) { return new Bitmap(loaded); }
        }

        internal static readonly Icon MainIcon = LoadIcon();
        internal static readonly Bitmap Logo = LoadLogo();
    }
}
