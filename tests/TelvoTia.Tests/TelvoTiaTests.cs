/*
 * Checks TelvoTia images: a PNG round trip, clipped copying, and the blank 16 by 16 image, four
 * bytes per pixel, that LoadBitmap returns for a missing file or one that is not a PNG.
 */
using System.IO;
using GMAssetCompiler;
using Xunit;

public class TelvoTiaTests
{
    [Fact]
    public void SavedImageLoadsBackWithItsPixelsAndCopyClipsToTheTarget()
    {
        var source = new TelvoTia(3, 2);
        // A 3 by 2 image holds 24 bytes, so i*7 fills them with distinct values up to 161.
        for (int i = 0; i < source.Pixels.Length; i++) source.Pixels[i] = (byte)(i * 7);
        var png = new MemoryStream();
        source.Save(png);
        png.Position = 0;

        var loaded = TelvoTia.FromStream(png);
        Assert.Equal((3, 2), (loaded.Width, loaded.Height));
        Assert.Equal(source.Pixels, loaded.Pixels);

        var target = new TelvoTia(2, 2);
        // Only one pixel of the 3 by 2 source fits at (1,1) in the 2 by 2 target. Source pixel 0
        // lands on target pixel 3, bytes 12 to 15, and the rest of the target stays zero.
        target.Copy(loaded, 1, 1, 0, 0, 3, 2);
        Assert.Equal(loaded.Pixels[..4], target.Pixels[12..16]);
        Assert.Equal(new byte[12], target.Pixels[..12]);
    }

    [Fact]
    public void UnreadableFileGivesTheBlankReplacement()
    {
        var image = TelvoTia.LoadBitmap(Path.Combine(Path.GetTempPath(), "no-such-image.png"));
        Assert.Equal((16, 16), (image.Width, image.Height));
        Assert.All(image.Pixels, b => Assert.Equal(0, b));
    }

    [Fact]
    public void AFileThatIsNoPngGivesTheBlankReplacement()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "GIF89a, not a PNG");
        var image = TelvoTia.LoadBitmap(path);
        Assert.Equal((16, 16), (image.Width, image.Height));
        Assert.Equal(16 * 16 * 4, image.Pixels.Length);
    }
}
