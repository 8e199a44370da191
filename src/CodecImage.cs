namespace TalnoBex.ImageFormats;

/// <summary>The samples of an image that the JPEG or JPEG 2000 decoder returns.</summary>
internal sealed class CodecImage
{
	public int Width, Height, Components;
	/// <summary>Bits a sample.</summary>
	public int Precision;
	/// <summary>Interleaved, Components values a pixel.</summary>
	public int[] Samples;
	/// <summary>The samples were already turned from YCbCr into RGB.</summary>
	public bool ColorConverted;
}
