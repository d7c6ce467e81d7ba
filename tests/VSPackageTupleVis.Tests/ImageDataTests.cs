/*
 * Checks how ImageData turns one flat array per channel into a pixel readout. Each test sets kind,
 * channel count and size through SetImageAttrib, fills the planes, then reads one position.
 */
using SyvaVik.VSPackageTupleVis;
using Xunit;

namespace VSPackageTupleVis.Tests
{
    /// <summary>
    /// The pixel readout under the mouse.
    /// </summary>
    public class ImageDataTests
    {
        /// <summary>
        /// Builds a 2 by 2 byte image with three planes of four values; a one-channel image reads
        /// only the first plane.
        /// </summary>
        static ImageData TwoByTwo(int channels)
        {
            ImageData data = new ImageData();
            data.SetImageAttrib(enImageKind.eIKByte, channels, 2, 2);
            data.mByteImgData = new byte[][] { new byte[] { 1, 2, 3, 4 }, new byte[] { 5, 6, 7, 8 }, new byte[] { 9, 10, 11, 12 } };
            return data;
        }

        [Fact]
        public void ThreeChannelsGiveRedGreenBlueAtRowAndColumn()
        {
            byte red, green, blue;
            // Row 1, column 0 of a two-wide plane is element 1*2+0=2, so each plane gives its
            // third value.
            Assert.True(TwoByTwo(3).GetImageByteValue(1, 0, out red, out green, out blue));
            Assert.Equal(new byte[] { 3, 7, 11 }, new[] { red, green, blue });
        }

        [Fact]
        public void OneChannelGivesItsValueThreeTimes()
        {
            byte red, green, blue;
            // Element 0*2+1=1 of the first plane is 2, copied into all three outputs.
            Assert.True(TwoByTwo(1).GetImageByteValue(0, 1, out red, out green, out blue));
            Assert.Equal(new byte[] { 2, 2, 2 }, new[] { red, green, blue });
        }

        [Fact]
        public void NoValueBeforeSetImageAttribOrPastThePlane()
        {
            byte red, green, blue;
            ImageData unset = new ImageData();
            unset.mByteImgData = new byte[][] { new byte[] { 1 } };
            // Data alone is not enough: without SetImageAttrib the read fails.
            Assert.False(unset.GetImageByteValue(0, 0, out red, out green, out blue));
            // Row 2 would be element 4, one past the four values.
            Assert.False(TwoByTwo(3).GetImageByteValue(2, 0, out red, out green, out blue));
        }

        [Fact]
        public void FloatImageGivesRedGreenBlue()
        {
            ImageData data = new ImageData();
            data.SetImageAttrib(enImageKind.eIKFloat, 3, 1, 2);
            data.mFloatImgData = new float[][] { new float[] { 0f, 1.5f }, new float[] { 0f, -2f }, new float[] { 0f, 0.25f } };
            float red, green, blue;
            Assert.True(data.GetImageFloatValue(0, 1, out red, out green, out blue));
            Assert.Equal(new[] { 1.5f, -2f, 0.25f }, new[] { red, green, blue });
        }
    }
}
