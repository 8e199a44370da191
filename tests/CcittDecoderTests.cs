/*
 * Checks the CCITT decoder two ways: TIFF pages in each coding must match an uncompressed copy,
 * and hand-built bit strings exercise the run codes and each two-dimensional mode.
 */
using static TalnoBex.ImageFormats.Tests.TestData;

namespace TalnoBex.ImageFormats.Tests;

public class CcittDecoderTests
{
	[Theory]
	[InlineData("fax_g4.tif")]
	[InlineData("fax_g3.tif")]
	[InlineData("fax_g32d.tif")]
	[InlineData("fax_mh.tif")]
	[InlineData("fax_g4lsb.tif")] // FillOrder 2
	public void DecodesLikeTheUncompressedPicture(string name)
		=> Assert.Equal(Tiff("fax.tif").Data, Tiff(name).Data);

	[Fact]
	public void KeepsTheFirstRowsOfATruncatedStrip()
	{
		var whole = Tiff("fax.tif");
		// Nine rows survive the cut. Later rows stay white, which the test expects as 255 in every
		// byte, alpha included.
		var cut = Tiff("fax_g4cut.tif"); // the strip's byte count cut from 62 to 25
		int rowBytes = whole.Width * 4;
		Assert.Equal(whole.Data.AsSpan(0, 9 * rowBytes).ToArray(), cut.Data.AsSpan(0, 9 * rowBytes).ToArray());
		Assert.All(cut.Data.Skip(9 * rowBytes), v => Assert.Equal(255, v));
	}

	/// <summary>
	/// Packs '0' and '1' characters most significant bit first and zero-pads the last byte, so
	/// "001" gives 0x20.
	/// </summary>
	private static byte[] Bits(string bits)
	{
		var bytes = new byte[(bits.Length + 7) / 8];
		for (int i = 0; i < bits.Length; i++)
			if (bits[i] == '1') bytes[i / 8] |= (byte)(0x80 >> (i % 8));
		return bytes;
	}

	private static void AssertRow(byte[] pixels, int row, int width, int blackFrom, int blackTo)
	{
		for (int x = 0; x < width; x++)
			Assert.Equal(x >= blackFrom && x < blackTo ? 1 : 0, pixels[row * width + x]);
	}

	/// <summary>
	/// Each case's runs add up exactly to the width, so black runs to the row's end: 67 + 133 =
	/// 200, and 1986 + 14 = 2000.
	/// </summary>
	[Theory]
	// white 64 + 3, black 128 + 5
	[InlineData("11011" + "1000" + "000011001000" + "0011", 200, 67)]
	// white 1984 (extended make-up) + 2, black 14
	[InlineData("000000010010" + "0111" + "00000111", 2000, 1986)]
	public void AddsMakeUpAndTerminatingCodes(string bits, int width, int blackFrom)
	{
		byte[] data = Bits(bits);
		AssertRow(CcittDecoder.DecodeModifiedHuffman(data, 0, data.Length, width, 1, false), 0, width, blackFrom, width);
	}

	/// <summary>
	/// The first row's change at 16 equals the width and is dropped, so b1 is 8. Each vertical code
	/// sets black's start to 8 plus its offset. The trailing 1 is V0 against b1 = 16, which closes
	/// the row. Pass moves a0 to b2 = 16, so that row stays white.
	/// </summary>
	[Theory]
	[InlineData("11", 8)]         // V0, then V0 to the row's end
	[InlineData("0111", 9)]       // VR1
	[InlineData("0000111", 10)]   // VR2
	[InlineData("00000111", 11)]  // VR3
	[InlineData("0101", 7)]       // VL1
	[InlineData("0000101", 6)]    // VL2
	[InlineData("00000101", 5)]   // VL3
	[InlineData("0001", 16)]      // pass to b2, the row's end
	public void CodesEachTwoDimensionalMode(string secondRow, int blackFrom)
	{
		// First row, horizontal mode: white 8, black 8.
		byte[] data = Bits("001" + "10011" + "000101" + secondRow);
		byte[] pixels = CcittDecoder.DecodeG4(data, 0, data.Length, 16, 2, false);
		AssertRow(pixels, 0, 16, 8, 16);
		AssertRow(pixels, 1, 16, blackFrom, 16);
	}
}
