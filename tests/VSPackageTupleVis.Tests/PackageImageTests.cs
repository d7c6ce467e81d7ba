/*
 * Checks the package's little-endian integer readers and its conversion of three byte planes into
 * a Bitmap, called on a new package instance.
 */
using System.Drawing;
using SyvaVik.VSPackageTupleVis;
using Xunit;

namespace VSPackageTupleVis.Tests
{
    /// <summary>
    /// The package's readers of int2, int4 and int8 pixels and the bitmap every displayed image is built from.
    /// </summary>
    public class PackageImageTests
    {
        readonly VSPackageTupleVisPackage package = new VSPackageTupleVisPackage();

        [Fact]
        public void SwapEndianReadersReadLittleEndianAtTheStartIndex()
        {
            // Reads begin at the given index: D0 67 from index 1 give 0x67D0, and FE followed by
            // FF bytes from index 3 give -2 at every width; the 64-bit read ends on the last byte.
            byte[] bytes = { 0xAA, 0xD0, 0x67, 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            Assert.Equal((short)0x67D0, package.ToInt16SwapEndian(bytes, 1));
            Assert.Equal((short)-2, package.ToInt16SwapEndian(bytes, 3));
            Assert.Equal(-2, package.ToInt32SwapEndian(bytes, 3));
            Assert.Equal(-2L, package.ToInt64SwapEndian(bytes, 3));
        }

        [Fact]
        public void ThreePlanesBecomeRedGreenBlueWithFullAlpha()
        {
            byte[][] planes = { new byte[] { 10, 20, 30, 40, 50, 60 }, new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 7, 8, 9, 100, 110, 120 } };
            using (Bitmap bitmap = package.CopyImageArray2BitmapData(planes, 3, 2))
            {
                // In a 3-column image, pixel (1,1) is element 1*3+1=4 of each plane.
                Color pixel = bitmap.GetPixel(1, 1);
                Assert.Equal(new[] { 255, 50, 5, 110 }, new int[] { pixel.A, pixel.R, pixel.G, pixel.B });
            }
        }
    }
}
