namespace TalnoBex.ImageFormats;

/// <summary>Colour space conversions shared by the TIFF and PSD decoders.</summary>
internal static class ColorConversion
{
	/// <summary>
	/// Converts CIE L*a*b* relative to the D50 white (L* 0 to 100, a* and b* around 0) to sRGB, packed as 0xRRGGBB.
	/// </summary>
	public static int LabToRgb(double l, double a, double b)
	{
		const double epsilon = 216.0 / 24389, kappa = 24389.0 / 27;
		double fy = (l + 16) / 116, fx = fy + a / 500, fz = fy - b / 200;
		double x = fx * fx * fx > epsilon ? fx * fx * fx : (116 * fx - 16) / kappa;
		double y = l > kappa * epsilon ? fy * fy * fy : l / kappa;
		double z = fz * fz * fz > epsilon ? fz * fz * fz : (116 * fz - 16) / kappa;
		// The D50 white point, then the Bradford-adapted D50 XYZ to linear sRGB matrix.
		x *= 0.96422;
		z *= 0.82521;
		double r = 3.1338561 * x - 1.6168667 * y - 0.4906146 * z;
		double g = -0.9787684 * x + 1.9161415 * y + 0.0334540 * z;
		double bl = 0.0719453 * x - 0.2289914 * y + 1.4052427 * z;
		return LinearToSrgbByte(r) << 16 | LinearToSrgbByte(g) << 8 | LinearToSrgbByte(bl);
	}

	/// <summary>Encodes a linear light value (0 to 1) with the sRGB transfer curve, as a byte.</summary>
	public static byte LinearToSrgbByte(double v)
	{
		// NaN and values up to 0 give 0.
		if (!(v > 0)) return 0;
		if (v >= 1) return 255;
		double encoded = v < 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
		return (byte)(int)(encoded * 255 + 0.5);
	}
}
