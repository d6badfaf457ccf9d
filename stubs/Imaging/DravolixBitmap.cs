// Stand-in for the maker's C core imaging helpers (DravolixCCore.Imaging): turns a frame into
// a WPF bitmap.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DravolixCCore.Imaging
{
    public unsafe class DravolixBitmap
    {
        private readonly byte[] _pixels;
        private readonly int _width;
        private readonly int _height;

        /// <summary>
        /// Copies the pixels at once, so the frame's memory need not outlive this call.
        /// </summary>
        public DravolixBitmap(DravolixImage* image)
        {
            _width = (int)image->format.width;
            _height = (int)image->format.height;
            _pixels = new byte[_width * _height];
            System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)image->buffer, _pixels, 0, _pixels.Length);
        }

        public WriteableBitmap ToWriteableBitmap()
        {
            var bitmap = new WriteableBitmap(_width, _height, 96, 96, PixelFormats.Gray8, null);
            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, _width, _height), _pixels, _width, 0);
            return bitmap;
        }
    }
}
