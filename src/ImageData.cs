namespace TalnoBex.ImageFormats;

/// <summary>A decoded image: 4 bytes a pixel in B, G, R, A order, rows top to bottom.</summary>
public sealed class ImageData
{
	public readonly int Width, Height;
	public readonly byte[] Data;

	public ImageData(int width, int height, byte[] data)
	{
		Width = width;
		Height = height;
		Data = data;
	}
}
