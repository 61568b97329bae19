// Does Explorer's part for one file: opens it as an IStream, asks ThumbnailProvider for a
// thumbnail and saves it as a PNG. Needs Windows: GetThumbnail decodes the page with WPF.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Thumbnail
{
    public static class Program
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IStream template, out IStream stream);

        // Thumbnail.exe FILE.mga SIZE OUT.png
        public static int Main(string[] args)
        {
            IStream stream;
            SHCreateStreamOnFileEx(args[0], 0 /* STGM_READ */, 0, false, null, out stream);
            var provider = new ThumbnailProvider.ThumbnailProvider();
            provider.Initialize(stream, 0);
            IntPtr hBitmap;
            uint type;
            provider.GetThumbnail(uint.Parse(args[1]), out hBitmap, out type);
            if (hBitmap == IntPtr.Zero)
            {
                Console.WriteLine("No thumbnail came back for " + args[0]);
                return 1;
            }
            Image.FromHbitmap(hBitmap).Save(args[2], ImageFormat.Png);
            Console.WriteLine("Saved " + args[2]);
            return 0;
        }
    }
}
