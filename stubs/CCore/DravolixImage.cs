// Stand-in for the maker's C core imaging types (DravolixCCore): an 8-bit grey frame in
// unmanaged memory, one byte a pixel, row by row.
namespace DravolixCCore
{
    public struct DravolixImageFormat
    {
        public uint width;
        public uint height;
    }

    public unsafe struct DravolixImage
    {
        public byte* buffer;
        public DravolixImageFormat format;
    }
}
