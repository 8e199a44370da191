using TalnoBex.ImageFormats;
using static TalnoBex.ImageFormats.Tests.TestData;

namespace TalnoBex.ImageFormats.Tests;

public class JpegDecoderTests
{
	[Theory]
	[InlineData("jpeg_ycc.tif")] // JPEGTables, YCbCr photometric
	[InlineData("jpeg_rgb.tif")] // JPEGTables, RGB photometric
	[InlineData("ojpeg.tif")]    // old-style: JPEGInterchangeFormat points at a whole JPEG file
	public void DecodesJpegPages(string name)
	{
		// 32 by 32, in 16 by 16 quarters: red, green / blue, light grey.
		var image = Tiff(name);
		Assert.Equal((32, 32), (image.Width, image.Height));
		AssertNear((200, 40, 40), Rgba(image, 4, 4));
		AssertNear((40, 200, 40), Rgba(image, 27, 4));
		AssertNear((40, 40, 200), Rgba(image, 4, 27));
		AssertNear((230, 230, 230), Rgba(image, 27, 27));
	}

	[Fact]
	public void DecodesACmykPageWhoseJpegIsAdobeYcck()
	{
		// 16 by 8, CMYK samples: left half (0, 0, 255, 0), right half (0, 128, 0, 64).
		var image = Tiff("jpeg_ycck.tif");
		AssertNear((255, 255, 0), Rgba(image, 2, 2));
		AssertNear((191, 95, 191), Rgba(image, 13, 5));
	}

	private static void AssertNear((int, int, int) expected, (int r, int g, int b, int a) actual)
	{
		var (r, g, b) = expected;
		Assert.True(Math.Abs(r - actual.r) <= 6 && Math.Abs(g - actual.g) <= 6 && Math.Abs(b - actual.b) <= 6 && actual.a == 255,
			expected + " vs " + actual);
	}

	[Fact]
	public void RejectsADamagedJpegStrip()
	{
		byte[] data = Bytes("jpeg_rgb.tif");
		Array.Clear(data, 10, 20); // the strip starts at 8: its frame header after SOI
		Assert.Throws<ImageDecodeException>(() => TiffReader.Load(new MemoryStream(data)));
	}
}

public class Jpeg2000DecoderTests
{
	[Fact]
	public void DecodesALosslessCodestreamExactly()
	{
		var image = Tiff("j2k.tif");
		Assert.Equal((8, 8), (image.Width, image.Height));
		for (int y = 0; y < 8; y++)
			for (int x = 0; x < 8; x++)
				Assert.Equal((x * 30, y * 30, x * y * 7 % 256, 255), Rgba(image, x, y));
	}

	[Fact]
	public void RejectsADamagedCodestream()
	{
		byte[] data = Bytes("j2k.tif");
		data.AsSpan(12, 18).Fill(0xFF); // the codestream starts at 8: its SIZ segment
		Assert.Throws<ImageDecodeException>(() => TiffReader.Load(new MemoryStream(data)));
	}
}
