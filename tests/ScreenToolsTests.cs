using System.Text.Json;
using TelreRen;

namespace TelreRen.Tests;

public class ScreenToolsTests
{
    [Fact]
    public void WatermarkBlendsOverTheLowerRightCornerOfItsFrameSizeOnly()
    {
        // A 2×1 mark, premultiplied: opaque red, then half-transparent grey.
        BrandWatermark.Keep(72, 72, [0, 0, 255, 255, 128, 128, 128, 128], 2, 1);
        Assert.True(BrandWatermark.Ready(72, 72));
        var frame = Enumerable.Repeat((byte)100, 72 * 72 * 4).ToArray();
        BrandWatermark.BlendRaw(frame, 72, 72);
        // The margin is 72 / 36 = 2 from the right and the bottom.
        int at = ((72 - 1 - 2) * 72 + 72 - 2 - 2) * 4;
        Assert.Equal(new byte[] { 0, 0, 255, 255, 178, 178, 178, 178 }, frame[at..(at + 8)]);
        Assert.Equal(72 * 72 * 4 - 8, frame.Count(b => b == 100));

        // A frame of a size with no mark drawn is left alone.
        var other = Enumerable.Repeat((byte)100, 36 * 36 * 4).ToArray();
        BrandWatermark.BlendRaw(other, 36, 36);
        Assert.All(other, b => Assert.Equal(100, b));
    }

    [Fact]
    public void BubbleExtrasTakeValidFieldsAndKeepTheRest()
    {
        var current = BubbleExtras.Default;
        static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

        Assert.Equal(new BubbleExtras(false, "square", "#00ff00", "Ana Pérez"),
            BubbleExtras.From(Json("""{"mirror":false,"shape":"square","border":"#00FF00","label":"  Ana Pérez  "}"""), current));
        // Wrong kinds and unknown values keep what was there.
        Assert.Equal(current, BubbleExtras.From(Json("""{"mirror":"no","shape":"hexagon","border":"red","label":7}"""), current));
        // An empty border means no ring; a long label is cut to 40 characters.
        var cut = BubbleExtras.From(Json($$"""{"border":"","label":"{{new string('x', 50)}}"}"""), current);
        Assert.Equal(("", 40, current.Mirror, current.Shape), (cut.Border, cut.Label.Length, cut.Mirror, cut.Shape));
    }
}
