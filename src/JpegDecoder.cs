using BitMiracle.LibJpeg.Classic;
namespace TalnoBex.ImageFormats;

/// <summary>Decodes the JPEG data of TIFF pages through BitMiracle.LibJpeg.NET.</summary>
internal static class JpegDecoder
{
	/// <summary>
	/// Joins shared JPEGTables (SOI, tables, EOI) and a strip or tile stream (SOI ... EOI) into one stream.
	/// </summary>
	public static byte[] WithTables(byte[]? tables, ReadOnlySpan<byte> data)
	{
		if (tables == null || tables.Length == 0)
			return data.ToArray();
		int tablesLength = tables.Length >= 2 && tables[^2] == 0xFF && tables[^1] == 0xD9 ? tables.Length - 2 : tables.Length;
		int skip = data.Length >= 2 && data[0] == 0xFF && data[1] == 0xD8 ? 2 : 0;
		var joined = new byte[tablesLength + data.Length - skip];
		tables.AsSpan(0, tablesLength).CopyTo(joined);
		data[skip..].CopyTo(joined.AsSpan(tablesLength));
		return joined;
	}

	/// <summary>
	/// Decodes a whole JPEG stream to interleaved samples. Unless <paramref name="keepYcc"/>, YCbCr comes back
	/// as RGB, with ColorConverted set, and YCCK as CMYK, with ColorConverted left false.
	/// </summary>
	public static CodecImage Decode(byte[] data, bool keepYcc)
	{
		var jpeg = new jpeg_decompress_struct();
		try
		{
			jpeg.jpeg_stdio_src(new MemoryStream(data));
			jpeg.jpeg_read_header(true);
			bool convert = !keepYcc && jpeg.Jpeg_color_space is J_COLOR_SPACE.JCS_YCbCr or J_COLOR_SPACE.JCS_YCCK;
			jpeg.Out_color_space = !convert ? jpeg.Jpeg_color_space
				: jpeg.Jpeg_color_space == J_COLOR_SPACE.JCS_YCbCr ? J_COLOR_SPACE.JCS_RGB : J_COLOR_SPACE.JCS_CMYK;
			jpeg.jpeg_start_decompress();

			int width = jpeg.Output_width, height = jpeg.Output_height, components = jpeg.Output_components;
			var samples = new int[width * height * components];
			var row = new[] { new byte[width * components] };
			for (int y = 0; y < height; y++)
			{
				if (jpeg.jpeg_read_scanlines(row, 1) != 1)
					break;
				for (int i = 0; i < row[0].Length; i++)
					samples[y * row[0].Length + i] = row[0][i];
			}
			return new CodecImage
			{
				Width = width, Height = height, Components = components, Precision = jpeg.Data_precision,
				Samples = samples, ColorConverted = convert && jpeg.Out_color_space == J_COLOR_SPACE.JCS_RGB,
			};
		}
		catch (Exception e) when (e is not ImageDecodeException)
		{
			throw new ImageDecodeException("Invalid JPEG data in TIFF file: " + e.Message);
		}
	}

	/// <summary>Turns interleaved YCbCr samples into RGB in place, with the JFIF equations.</summary>
	public static void YccToRgb(int[] samples, int maxValue, int components)
	{
		int center = (maxValue + 1) / 2;
		for (int i = 0; i + 2 < samples.Length; i += components)
		{
			double y = samples[i], cb = samples[i + 1] - center, cr = samples[i + 2] - center;
			samples[i] = Math.Clamp((int)Math.Round(y + 1.402 * cr), 0, maxValue);
			samples[i + 1] = Math.Clamp((int)Math.Round(y - 0.344136 * cb - 0.714136 * cr), 0, maxValue);
			samples[i + 2] = Math.Clamp((int)Math.Round(y + 1.772 * cb), 0, maxValue);
		}
	}
}
