namespace TalnoBex.ImageFormats;

/// <summary>Decodes the JPEG 2000 data of TIFF pages through Sdcb.SimdCodecs.Jpeg2000.</summary>
internal static class Jpeg2000Decoder
{
	/// <summary>Decodes a raw codestream or a JP2 file to interleaved samples, as stored.</summary>
	public static CodecImage Decode(byte[] data)
	{
		Sdcb.SimdCodecs.Jpeg2000.Jpeg2000Image image;
		try
		{
			image = Sdcb.SimdCodecs.Jpeg2000.Jpeg2000Decoder.Decode(data, CancellationToken.None);
		}
		catch (Exception e) when (e is InvalidDataException or NotSupportedException)
		{
			throw new ImageDecodeException("Invalid JPEG 2000 data in TIFF file: " + e.Message);
		}
		return new CodecImage
		{
			Width = image.Width, Height = image.Height, Components = image.Components, Precision = image.BitDepth,
			Samples = Array.ConvertAll(image.Samples, static v => (int)v),
		};
	}
}
