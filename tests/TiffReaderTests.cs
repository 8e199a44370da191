using TalnoBex.ImageFormats;
using static TalnoBex.ImageFormats.Tests.TestData;

namespace TalnoBex.ImageFormats.Tests;

public class TiffReaderTests
{
	[Fact]
	public void LoadsEachPageOfATwoPageTiff()
	{
		// Page 0: a 6 by 4 RGB pattern; page 1: a 3 by 2 grey ramp in steps of 50.
		var first = Tiff("pages.tif", 0);
		Assert.Equal((6, 4), (first.Width, first.Height));
		for (int y = 0; y < 4; y++)
			for (int x = 0; x < 6; x++)
				Assert.Equal(Pattern(x, y), Rgba(first, x, y));

		var second = Tiff("pages.tif", 1);
		Assert.Equal((3, 2), (second.Width, second.Height));
		for (int i = 0; i < 6; i++)
			Assert.Equal((i * 50, i * 50, i * 50, 255), Rgba(second, i % 3, i / 3));
	}

	[Theory]
	[InlineData("lzw_pred.tif")]     // LZW with the horizontal predictor
	[InlineData("planar_tiled.tif")] // planar, 16 by 16 tiles over a 20 by 18 image, Deflate with the predictor
	[InlineData("bigtiff_be.tif")]   // BigTIFF, big-endian, Deflate
	public void DecodesCompressedAndLaidOutPatterns(string name) => AssertPattern(Tiff(name));

	[Fact]
	public void MapsTwoBitPaletteIndices()
	{
		var image = Tiff("palette.tif");
		(int, int, int, int) red = (255, 0, 0, 255), green = (0, 255, 0, 255), blue = (0, 0, 255, 255), yellow = (255, 255, 0, 255);
		Assert.Equal(new[] { red, green, blue, yellow, yellow, blue, green, red },
			Enumerable.Range(0, 8).Select(i => Rgba(image, i % 4, i / 4)));
	}

	[Fact]
	public void AppliesOrientation()
	{
		// Stored 3 by 2 as red, green, blue / yellow, cyan, magenta with orientation 6: turned a quarter clockwise.
		var image = Tiff("orient.tif");
		Assert.Equal((2, 3), (image.Width, image.Height));
		Assert.Equal(new[] { (255, 255, 0, 255), (255, 0, 0, 255), (0, 255, 255, 255), (0, 255, 0, 255), (255, 0, 255, 255), (0, 0, 255, 255) },
			Enumerable.Range(0, 6).Select(i => Rgba(image, i % 2, i / 2)));
	}

	[Fact]
	public void KeepsUnassociatedAlpha()
	{
		var image = Tiff("alpha.tif");
		Assert.Equal(new[] { (255, 0, 0, 255), (0, 255, 0, 128), (0, 0, 255, 0), (200, 100, 50, 64) },
			Enumerable.Range(0, 4).Select(i => Rgba(image, i % 2, i / 2)));
	}

	[Fact]
	public void RejectsBytesThatAreNotATiff()
		=> Assert.Throws<ImageDecodeException>(() => TiffReader.Load(new MemoryStream(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0, 0, 0, 0, 0 })));

	[Fact]
	public void RejectsAPageOutOfRange()
		=> Assert.Throws<ArgumentOutOfRangeException>(() => Tiff("pages.tif", 2));
}
