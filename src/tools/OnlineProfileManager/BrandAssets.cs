using System.Collections.Concurrent;
using SdPath = System.IO.Path;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Security.Principal;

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
