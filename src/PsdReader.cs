namespace TalnoBex.ImageFormats;

/// <summary>
/// Decoder for Photoshop documents, PSD and PSB: the merged image, or the layers composited.
/// </summary>
public static class PsdReader
{
	/// <summary>Decodes a Photoshop image stream, choosing its source automatically.</summary>
	public static ImageData Load(Stream stream) => Load(stream, PsdImageSource.Auto);

	/// <summary>Decodes a Photoshop image stream from the given source.</summary>
	public static ImageData Load(Stream stream, PsdImageSource source)
	{
		if (!stream.CanSeek)
		{
			var copy = new MemoryStream();
			stream.CopyTo(copy);
			copy.Position = 0;
			stream = copy;
		}
		var doc = PsdDocument.Read(stream);
		bool merged = source == PsdImageSource.Merged || source == PsdImageSource.Auto
			&& (doc.MergedOffset >= 0 && doc.HasRealMergedData != false || doc.Layers.Count == 0);
		if (!merged)
		{
			var canvas = new PsdCompositor(doc).Render();
			return ToImage(doc, canvas.Color, canvas.Alpha);
		}

		// With merged transparency the first plane after the colour planes is the image's alpha.
		int colors = doc.ColorChannels;
		bool hasAlpha = doc.MergedTransparency && doc.ChannelCount > colors;
		var wanted = new bool[doc.ChannelCount];
		for (int i = 0; i < colors; i++) wanted[i] = true;
		if (hasAlpha) wanted[colors] = true;
		byte[][] planes = doc.ReadMergedChannels(wanted);
		byte[] alpha = hasAlpha ? planes[colors] : null;
		if (doc.ColorMode == 2 && doc.TransparencyIndex >= 0)
		{
			alpha ??= Enumerable.Repeat((byte)255, planes[0].Length).ToArray();
			for (int i = 0; i < alpha.Length; i++)
				if (planes[0][i] == doc.TransparencyIndex) alpha[i] = 0;
		}
		return ToImage(doc, doc.ToDisplayColor(planes), alpha);
	}

	// Three display planes are R, G and B; a single plane is grey. Without alpha, A is 255.
	private static ImageData ToImage(PsdDocument doc, byte[][] color, byte[] alpha)
	{
		var pixels = new byte[doc.Width * doc.Height * 4];
		int blue = color.Length == 3 ? 2 : 0, green = color.Length == 3 ? 1 : 0;
		for (int i = 0, o = 0; i < doc.Width * doc.Height; i++, o += 4)
		{
			pixels[o] = color[blue][i];
			pixels[o + 1] = color[green][i];
			pixels[o + 2] = color[0][i];
			pixels[o + 3] = alpha?[i] ?? 255;
		}
		return new ImageData(doc.Width, doc.Height, pixels);
	}
}
