/*
 * Declares the two COM interfaces the provider implements, with fixed IIDs and IUnknown layout, so
 * the shell can call Initialize and then GetThumbnail on it.
 */
namespace ThumbnailProvider
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [Guid("e357fccd-a995-4576-b01f-234630154e96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IThumbnailProvider
    {
        void GetThumbnail(uint squareLength, out IntPtr hBitmap, out uint bitmapType);
    }

    [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown), ComVisible(true)]
    public interface IInitializeWithStream
    {
        void Initialize(IStream stream, uint grfMode);
    }
}
