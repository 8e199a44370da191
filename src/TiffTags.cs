/*
 * Names the TIFF tag numbers as constants, so that fields are looked up by name rather than by
 * bare number.
 */
namespace TalnoBex.ImageFormats;

/// <summary>TIFF tag numbers.</summary>
internal static class TiffTags
{
	/// <summary>
	/// The constants run from 256 to 532. The 513 and 514 pair locates a whole old-style JPEG file,
	/// as the ojpeg test case expects.
	/// </summary>
	public const int ImageWidth = 256, ImageLength = 257, BitsPerSample = 258, Compression = 259,
		PhotometricInterpretation = 262, FillOrder = 266, StripOffsets = 273, Orientation = 274,
		SamplesPerPixel = 277, RowsPerStrip = 278, StripByteCounts = 279, PlanarConfiguration = 284,
		Group3Options = 292, Predictor = 317, ColorMap = 320, TileWidth = 322, TileLength = 323,
		TileOffsets = 324, TileByteCounts = 325, ExtraSamples = 338, SampleFormat = 339, JpegTables = 347,
		JpegInterchangeFormat = 513, JpegInterchangeFormatLength = 514, YCbCrCoefficients = 529,
		YCbCrSubSampling = 530, ReferenceBlackWhite = 532;
}
