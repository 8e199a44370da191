using TalnoBex.ImageFormats;

namespace TalnoBex.ImageFormats.Tests;

static class TestData
{
	public static byte[] Bytes(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

	public static ImageData Tiff(string name, int page = 0) => TiffReader.Load(new MemoryStream(Bytes(name)), page);

	/// <summary>The pixel at (x, y) as (R, G, B, A).</summary>
	public static (int, int, int, int) Rgba(ImageData image, int x, int y)
	{
		int i = (y * image.Width + x) * 4;
		return (image.Data[i + 2], image.Data[i + 1], image.Data[i], image.Data[i + 3]);
	}

	/// <summary>The colour that the TIFF fixtures' 20 by 18 pattern holds at (x, y).</summary>
	public static (int, int, int, int) Pattern(int x, int y) => (x * 12 % 256, y * 14 % 256, (x + y) * 6 % 256, 255);

	public static void AssertPattern(ImageData image)
	{
		Assert.Equal((20, 18), (image.Width, image.Height));
		for (int y = 0; y < 18; y++)
			for (int x = 0; x < 20; x++)
				Assert.Equal(Pattern(x, y), Rgba(image, x, y));
	}
}
