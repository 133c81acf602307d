/*
 * Checks that ConvertBgra turns BGRA pixels into NV12 output: the full luma plane comes first,
 * then one interleaved U,V pair for each 2x2 block.
 */
namespace TelreRen.Tests;

public class VirtualCameraTests
{
    [Fact]
    public void ConvertBgraGivesStudioRangeNv12ForKnownColours()
    {
        // A 4x2 frame: the left 2x2 block red, the right one blue (BGRA byte order).
        var input = new byte[4 * 2 * 4];
        for (var y = 0; y < 2; y++)
            for (var x = 0; x < 4; x++)
            {
                var p = (y * 4 + x) * 4;
                if (x < 2) input[p + 2] = 255; else input[p] = 255;
                input[p + 3] = 255;
            }
        // A 4x2 frame needs 8 luma bytes and 2 chroma pairs, so the output is 12 bytes.
        var output = new byte[4 * 2 * 3 / 2];
        VirtualCamera.ConvertBgra(input, output, 4, 2);
        Assert.Equal(new byte[] { 82, 82, 41, 41, 82, 82, 41, 41 }, output[..8]);
        Assert.Equal(new byte[] { 90, 240, 240, 110 }, output[8..]);

        var white = Enumerable.Repeat((byte)255, 2 * 2 * 4).ToArray();
        var nv12 = new byte[6];
        VirtualCamera.ConvertBgra(white, nv12, 2, 2);
        // White becomes studio-range peak luma 235 with neutral chroma 128.
        Assert.Equal(new byte[] { 235, 235, 235, 235, 128, 128 }, nv12);

        // A width of 3 is odd and is expected to be rejected.
        Assert.Throws<ArgumentException>(() => VirtualCamera.ConvertBgra(new byte[3 * 2 * 4], new byte[9], 3, 2));
    }
}
