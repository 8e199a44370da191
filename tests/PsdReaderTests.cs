using TalnoBex.ImageFormats;
using static TalnoBex.ImageFormats.Tests.PsdBuilder;
using static TalnoBex.ImageFormats.Tests.TestData;

namespace TalnoBex.ImageFormats.Tests;

public class PsdReaderTests
{
	private static ImageData Load(byte[] file, PsdImageSource source = PsdImageSource.Auto)
		=> PsdReader.Load(new MemoryStream(file), source);

	private static (int, int, int, int)[] Pixels(ImageData image)
		=> Enumerable.Range(0, image.Width * image.Height).Select(i => Rgba(image, i % image.Width, i / image.Width)).ToArray();

	private static readonly Layer Any = new(0, 1, [0], [[0]]);

	[Fact]
	public void LoadsTheMergedImageWithItsTransparency()
	{
		// RGB, 2 by 2, RLE; a negative layer count makes the fourth channel the merged image's alpha.
		byte[] merged = Merged(1, 2, 8, [250, 250, 0, 10], [0, 100, 20, 20], [5, 6, 7, 8], [255, 128, 0, 64]);
		var image = Load(File(3, 8, 2, 2, 4, merged, Layers(-1, Any)), PsdImageSource.Merged);
		Assert.Equal([(250, 0, 5, 255), (250, 100, 6, 128), (0, 20, 7, 0), (10, 20, 8, 64)], Pixels(image));
	}

	[Fact]
	public void CompositesTheLayers()
	{
		// Bottom up: an opaque base, a pass-through group holding a Multiply layer at opacity 128 over the
		// first pixel, and a hidden black layer.
		var file = File(3, 8, 2, 1, 3, Merged(0, 2, 8, [0, 0], [0, 0], [0, 0]), Layers(5,
			new Layer(0, 2, [0, 1, 2], [[200, 200], [100, 100], [50, 50]]),
			new Layer(0, 0, [], []) { Divider = 3 },
			new Layer(0, 1, [0, 1, 2], [[100], [200], [255]]) { Blend = "mul ", Opacity = 128 },
			new Layer(0, 0, [], []) { Divider = 1, Blend = "pass" },
			new Layer(0, 2, [0, 1, 2], [[0, 0], [0, 0], [0, 0]]) { Flags = 2 }));
		Assert.Equal([(139, 89, 50, 255), (200, 100, 50, 255)], Pixels(Load(file, PsdImageSource.Layers)));
	}

	[Fact]
	public void AutoTakesTheLayersOnlyWhenTheCompositeIsNotReal()
	{
		var merged = Merged(0, 1, 8, [255], [0], [0]);
		var green = Layers(1, new Layer(0, 1, [0, 1, 2], [[0], [255], [0]]));
		// Resource 1057: version 1, then "has real merged data".
		Assert.Equal((0, 255, 0, 255), Rgba(Load(File(3, 8, 1, 1, 3, merged, green, Resource(1057, 0, 0, 0, 1, 0))), 0, 0));
		Assert.Equal((255, 0, 0, 255), Rgba(Load(File(3, 8, 1, 1, 3, merged, green)), 0, 0));
	}

	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	[InlineData(3)]
	public void ReadsEachPlaneCompression(int compression)
	{
		var image = Load(File(1, 8, 3, 2, 1, Merged(compression, 3, 8, [10, 10, 10, 0, 128, 255])));
		Assert.Equal([10, 10, 10, 0, 128, 255], Pixels(image).Select(p => p.Item1));
	}

	[Fact]
	public void ScalesDeepSamplesToBytes()
	{
		// 16 bits: the high byte.
		var image = Load(File(1, 16, 3, 1, 1, Merged(0, 6, 16, [0x12, 0xFF, 0x80, 0x00, 0xFF, 0xFF])));
		Assert.Equal([0x12, 0x80, 0xFF], Pixels(image).Select(p => p.Item1));

		// 32 bits, ZIP with prediction: linear floats, sRGB-encoded.
		float[] values = [0, 0.5f, 1, 0.2f, 2, -1];
		byte[] plane = values.SelectMany(v => BitConverter.GetBytes(v).Reverse()).ToArray();
		image = Load(File(1, 32, 6, 1, 1, Merged(3, 24, 32, plane)));
		Assert.Equal([0, 188, 255, 124, 255, 0], Pixels(image).Select(p => p.Item1));
	}

	[Fact]
	public void ConvertsColorModes()
	{
		// CMYK: planes stored inverted, 255 is no ink.
		var cmyk = Load(File(4, 8, 2, 1, 4, Merged(0, 2, 8, [255, 255], [0, 255], [255, 255], [255, 128])));
		Assert.Equal([(255, 0, 255, 255), (128, 128, 128, 255)], Pixels(cmyk));

		// Indexed: 256 reds, greens and blues; resource 1047 makes index 1 transparent.
		byte[] palette = new byte[768];
		(palette[0], palette[256], palette[512], palette[1], palette[257]) = (10, 20, 30, 200, 100);
		var indexed = Load(File(2, 8, 2, 1, 1, Merged(0, 2, 8, [0, 1]), resources: Resource(1047, 0, 1), colorData: palette));
		Assert.Equal([(10, 20, 30, 255), (200, 100, 0, 0)], Pixels(indexed));

		// Lab: L in 0 to 255, a and b offset by 128.
		var lab = Load(File(9, 8, 2, 1, 3, Merged(0, 2, 8, [255, 0], [128, 128], [128, 128])));
		Assert.Equal([(255, 255, 255, 255), (0, 0, 0, 255)], Pixels(lab));

		// Bitmap: a set bit is black.
		var bitmap = Load(File(0, 1, 4, 1, 1, Merged(0, 1, 1, [0b1010_0000])));
		Assert.Equal([0, 255, 0, 255], Pixels(bitmap).Select(p => p.Item1));
	}

	[Fact]
	public void AppliesClippingAndMasks()
	{
		var merged = Merged(0, 2, 8, [0, 0], [0, 0], [0, 0]);
		// A blue layer clipped to a red base that covers only the first pixel.
		var clipped = Load(File(3, 8, 2, 1, 3, merged, Layers(2,
			new Layer(0, 1, [0, 1, 2], [[255], [0], [0]]),
			new Layer(0, 2, [0, 1, 2], [[0, 0], [0, 0], [255, 255]]) { Clipping = 1 })), PsdImageSource.Layers);
		Assert.Equal([(0, 0, 255, 255), (0, 0, 0, 0)], Pixels(clipped));

		// A green layer whose mask (over the second pixel, default 255 outside it) hides the second pixel.
		byte[] mask = new PsdBuilder().U32(0).U32(1).U32(1).U32(2).U8(255).U8(0).U16(0).ToArray();
		var masked = Load(File(3, 8, 2, 1, 3, merged, Layers(1,
			new Layer(0, 2, [0, 1, 2, -2], [[0, 0], [255, 255], [0, 0], [0]]) { Mask = mask })), PsdImageSource.Layers);
		Assert.Equal([(0, 255, 0, 255), (0, 0, 0, 0)], Pixels(masked));
	}

	[Fact]
	public void FallsBackToTheMergedImageWhenTheLayersAreDamaged()
	{
		// One layer record whose mask data runs past the end of the record.
		Action<PsdBuilder> damaged = p => p.Section(q => q.U16(1).U32(0).U32(0).U32(1).U32(1).U16(0)
			.Str("8BIMnorm").U32(0xFF00).U32(4).U32(100)).U32(0);
		var image = Load(File(3, 8, 1, 1, 3, Merged(0, 1, 8, [255], [0], [0]), damaged));
		Assert.Equal((255, 0, 0, 255), Rgba(image, 0, 0));
	}

	[Fact]
	public void RejectsInvalidFiles()
	{
		byte[] file = File(1, 8, 1, 1, 1, Merged(0, 1, 8, [7]));
		byte[] badSignature = (byte[])file.Clone();
		badSignature[3] = (byte)'X';
		Assert.Throws<ImageDecodeException>(() => Load(badSignature));
		Assert.Throws<ImageDecodeException>(() => Load(file[..20]));
	}
}
