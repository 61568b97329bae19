/*
 * Builds shell thumbnails for zip archives that hold a Content/Manga.xml manifest. The shell first
 * hands over the file through Initialize, which only stores the COM stream. GetThumbnail then
 * reads the whole stream into memory, opens it as a zip, and walks volumes, chapters and pages to
 * find the first page. It loads that page from the archive or over HTTP, decodes it scaled to the
 * requested height, and returns it as a GDI bitmap handle.
 */
namespace ThumbnailProvider
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.IO;
    using System.Xml.Linq;
    using ICSharpCode.SharpZipLib.Zip;
    using System.Net;
    using System.Net.Cache;
    using System.Windows.Media.Imaging;
    using System.Windows.Media;
    using System.Drawing;
    using System.Drawing.Imaging;

    [ComVisible(true), ProgId("ThumbnailProvider.ThumbnailProvider"), ClassInterface(ClassInterfaceType.None),
        Guid("A936B807-6C43-436b-8447-01C2CCFD845B")]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        /// <summary>
        /// Runs once before first use and sets process-wide defaults, so every WebRequest in the
        /// process may be answered from the cache and goes through the system proxy.
        /// </summary>
        static ThumbnailProvider()
        {
            HttpWebRequest.DefaultCachePolicy = new RequestCachePolicy(RequestCacheLevel.CacheIfAvailable);
            WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
        }

        /// <summary>
        /// Milliseconds given to HttpWebRequest.Timeout for fetching a page over HTTP.
        /// </summary>
        private int WAIT_TIME_MS = 4000;

        #region IThumbnailProvider Members
        /// <summary>
        /// Both outs are zeroed first so they hold a value on every early exit; bitmapType stays 0
        /// throughout.
        /// </summary>
        public void GetThumbnail(uint squareLength, out IntPtr hBitmap, out uint bitmapType)
        {
            hBitmap = IntPtr.Zero;
            bitmapType = 0;
            try
            {
                BitmapImage bm = new BitmapImage();
                byte[] streamContents = GetStreamContents();
                using (MemoryStream ms = new MemoryStream(streamContents))
                using (var zf = new ZipFile(ms))
                {
                    // With the whole archive in a MemoryStream, ZipFile can seek to any entry,
                    // manifest first and page image later.
                    XDocument xdoc = XDocument.Load(new StreamReader(zf.GetInputStream(zf.GetEntry("Content/Manga.xml"))));
                    string file = null;
                    Stream imageStream = null;

                    // Only the first Volumes element is used, and Descendants finds Volume
                    // elements at any depth under it.
                    var volumes = xdoc.Descendants("Volumes").First().Descendants("Volume");
                    // Sorting happens only when every volume has Order, since casting a missing
                    // attribute to int throws; e.g. Orders 2,1 put the second volume first, but
                    // one missing Order keeps document order.
                    if (volumes.Count() == volumes.Where(vol => vol.Attribute("Order") != null).Count())
                    {
                        volumes = volumes.OrderBy(vol => (int)vol.Attribute("Order"));
                    }
                    // Empty chapters and volumes are passed over; the first page found ends all
                    // three loops through the break checks on file.
                    foreach (var volume in volumes)
                    {
                        var chapters = volume.Descendants("Chapter");
                        if (chapters.Count() == chapters.Where(chap => chap.Attribute("Order") != null).Count())
                        {
                            chapters = chapters.OrderBy(chap => (int)chap.Attribute("Order"));
                        }
                        foreach (var chapter in chapters)
                        {
                            var pages = chapter.Descendants("Page");
                            if (pages.Count() == pages.Where(page => page.Attribute("Order") != null).Count())
                            {
                                pages = pages.OrderBy(page => (int)page.Attribute("Order"));
                            }
                            foreach (var page in pages)
                            {
                                // The element's text is used either as a URL or as an entry name
                                // inside the same zip.
                                file = page.Value;
                                break;
                            }
                            if (file != null)
                            {
                                break;
                            }
                        }
                        if (file != null)
                        {
                            break;
                        }
                    }

                    if (file == null) throw new InvalidDataException("Content/Manga.xml lists no page");
                    if (file.ToLower().StartsWith("http://"))
                    {
                        HttpWebRequest httpRqst = WebRequest.Create(file) as HttpWebRequest;
                        httpRqst.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0;)";
                        httpRqst.Timeout = WAIT_TIME_MS;
                        httpRqst.Proxy = WebRequest.GetSystemWebProxy();
                        HttpWebResponse httpRsps = httpRqst.GetResponse() as HttpWebResponse;
                        // A missing response or a non-image content type ends the method with
                        // hBitmap still zero.
                        if (httpRsps != null && IsImageContent(httpRsps.ContentType))
                        {
                            imageStream = httpRsps.GetResponseStream();
                        }
                        else
                        {
                            httpRsps?.Close();
                            return;
                        }
                    }
                    else
                    {
                        imageStream = zf.GetInputStream(zf.GetEntry(file));
                    }
                    bm.BeginInit();
                    // Only the height is fixed, so WPF keeps the aspect ratio: squareLength 256 on
                    // a 1000x1500 page gives about 171x256.
                    bm.DecodePixelHeight = (int)squareLength;
                    // OnLoad makes EndInit decode at once, so the MemoryStream can be disposed
                    // right after.
                    bm.CacheOption = BitmapCacheOption.OnLoad;
                    using (MemoryStream st = new MemoryStream())
                    {
                        // Decoding works from an in-memory copy rather than straight from the zip
                        // entry or the response stream.
                        CopyStream(imageStream, st);
                        // Closing the response stream also frees the http connection.
                        imageStream.Close();
                        // Rewinding is needed, or the decoder would start reading at the end of
                        // the copy.
                        st.Seek(0, SeekOrigin.Begin);
                        bm.StreamSource = st;
                        bm.EndInit();
                    }
                }
                // The Bitmap below is Format32bppPArgb, whatever format the page was decoded in.
                BitmapSource pbgra = new FormatConvertedBitmap(bm, PixelFormats.Pbgra32, null, 0);
                // Pbgra32 has 32 bits per pixel, so each row is width*4 bytes with no padding;
                // 171x256 gives stride 684 and 175104 bytes.
                int bitmapSize = pbgra.PixelHeight * pbgra.PixelWidth * pbgra.Format.BitsPerPixel / 8;
                int bitmapStride = pbgra.PixelWidth * pbgra.Format.BitsPerPixel / 8;
                byte[] bitmap = new byte[bitmapSize];
                pbgra.CopyPixels(bitmap, bitmapStride, 0);
                unsafe
                {
                    // Pinning keeps the array from moving while the Bitmap wraps it, and that
                    // Bitmap uses the buffer in place, so GetHbitmap must run inside this block.
                    fixed (byte* bitmapPointer = bitmap)
                    {
                        IntPtr bitmapIntPtr = new IntPtr(bitmapPointer);
                        using (Bitmap Bmp = new Bitmap(pbgra.PixelWidth, pbgra.PixelHeight, bitmapStride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bitmapIntPtr))
                        {
                            // GetHbitmap makes a separate GDI bitmap that outlives Bmp and the
                            // array, and the caller owns the handle.
                            hBitmap = Bmp.GetHbitmap(System.Drawing.Color.Transparent);
                        }
                    }
                }
            }
            catch
            {
                // Explorer gets the failure as an error HRESULT, not success with no bitmap.
                throw;
            }
        }

        /// <summary>
        /// Returns false on null; otherwise matches each known type as a case-insensitive prefix,
        /// so "image/png; q=1" matches, while "image/" alone does not equal "image/jpg".
        /// </summary>
        private bool IsImageContent(string ct)
        {
            if (ct == null) return false;
            ct = ct.ToLower();
            return new[] { "image/jpg", "image/jpeg", "image/png", "image/gif", 
                "image/bmp", "image/x-bmp", "image/x-ms-bmp", "image/tiff", 
                "image/tiff-fx", "image/vnd.ms-photo" }.Any(t => t.Equals(
                    ct.Substring(0, t.Length > ct.Length ? ct.Length : t.Length), StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Copies in 4 KB chunks until Read returns 0, leaving both streams open and the target
        /// positioned at its end.
        /// </summary>
        private static void CopyStream(Stream source, Stream target)
        {
            byte[] buffer = new byte[4096];
            int read = 0;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                target.Write(buffer, 0, read);
            }
        }

        #endregion

        #region IInitializeWithStream Members
        /// <summary>
        /// grfMode is ignored; the stream is kept for GetStreamContents, so this must come before
        /// GetThumbnail.
        /// </summary>
        public void Initialize(IStream stream, uint grfMode)
        {
            Stream = stream;
        }
        #endregion

        #region Properties
        protected IStream Stream { get; set; }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Sizes the buffer from Stat's cbSize and fills it with a single Read from the stream's
        /// current position; the native byte count is allocated only so Read has somewhere to
        /// write.
        /// </summary>
        protected byte[] GetStreamContents()
        {
            System.Runtime.InteropServices.ComTypes.STATSTG stats;
            Stream.Stat(out stats, 1);
            byte[] buffer = new byte[stats.cbSize];
            IntPtr bytesIntPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(System.UInt64)));
            Stream.Read(buffer, buffer.Length, bytesIntPtr);
            Marshal.FreeCoTaskMem(bytesIntPtr);
            return buffer;
        }
        #endregion
    }
}
