// Stand-in for the maker's imaging library (Imaging, DravolixCCore.Imaging.Interface): maps
// 8-bit values to a red (low) to green (high) bitmap.
using System.Drawing;

namespace DravolixCCore.Imaging.Interface
{
    public interface IRedGreenImageCreator
    {
        unsafe Bitmap ConvertUnmanagedArrayToRedGreen(byte* buffer, int width, int height);
    }
}

namespace Imaging
{
    using DravolixCCore.Imaging.Interface;

    public class RedGreenImageCreator : IRedGreenImageCreator
    {
        public unsafe Bitmap ConvertUnmanagedArrayToRedGreen(byte* buffer, int width, int height)
        {
            var bitmap = new Bitmap(width, height);
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var value = buffer[y * width + x];
                    bitmap.SetPixel(x, y, Color.FromArgb(255 - value, value, 0));
                }
            }

            return bitmap;
        }
    }
}
