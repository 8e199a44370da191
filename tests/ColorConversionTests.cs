/*
 * Checks the colour conversions: Lab and 16-bit YCbCr TIFF pages by their decoded RGBA, and the
 * sRGB curve on exact bytes and out-of-range input.
 */
using static TalnoBex.ImageFormats.Tests.TestData;

namespace TalnoBex.ImageFormats.Tests;

public class ColorConversionTests
{
	[Fact]
	public void DecodesCieLabTiff()
	{
		// L* 50 neutral, L* 50 with a* +80, L* 78 with b* +90.
		var image = Tiff("lab.tif");
		// At L* 50 the luminance y is about 0.184, and the sRGB curve encodes that to 119.
		var (r, g, b, _) = Rgba(image, 0, 0);
		Assert.True(r == g && g == b && Math.Abs(r - 119) <= 1, "grey stays grey: " + (r, g, b));
		(r, g, b, _) = Rgba(image, 1, 0);
		Assert.True(r > 200 && r > g + 100 && r > b + 50, "+a* is red: " + (r, g, b));
		(r, g, b, _) = Rgba(image, 2, 0);
		Assert.True(r > 150 && g > 150 && b < 60, "+b* is yellow: " + (r, g, b));
	}

	[Fact]
	public void DecodesSixteenBitYCbCrTiffWithDefaultReferences()
	{
		var image = Tiff("ycbcr16.tif"); // red, blue
		Assert.Equal((255, 0, 0, 255), Rgba(image, 0, 0));
		Assert.Equal((0, 0, 255, 255), Rgba(image, 1, 0));
	}

	[Fact]
	public void EncodesLinearLightWithTheSrgbCurve()
	{
		// 1.055 × 0.5^(1/2.4) − 0.055 ≈ 0.7354; times 255, plus 0.5, this truncates to 188.
		Assert.Equal(188, ColorConversion.LinearToSrgbByte(0.5));
		Assert.Equal(1, ColorConversion.LinearToSrgbByte(0.0003)); // the linear segment: 12.92 v
		Assert.Equal(0, ColorConversion.LinearToSrgbByte(double.NaN));
		Assert.Equal(0, ColorConversion.LinearToSrgbByte(-0.5));
		Assert.Equal(255, ColorConversion.LinearToSrgbByte(1));
		Assert.Equal(255, ColorConversion.LinearToSrgbByte(7.5));
	}
}
