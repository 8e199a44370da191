using System.IO.Compression;
namespace TalnoBex.ImageFormats;

/// <summary>Decoding of TIFF compression schemes, bit orders and predictors.</summary>
internal static class TiffCompression
{
	#region TIFF modified Lempel-Ziv-Welch

	/// <summary>Decodes TIFF LZW into a fixed-size output array, stopping when the output is filled or the input is exhausted.</summary>
	public static void DecompressLzw(ReadOnlySpan<byte> input, byte[] output)
	{
		// A stream that starts with a clear code written LSB-first is read LSB-first.
		bool fillOrder2 = input.Length >= 2 && input[0] == 0 && (input[1] & 1) != 0;
		// MSB-first streams widen codes one entry earlier than LSB-first streams; this value
		// shifts the test in the width check further down.
		int addOneIfLsb = fillOrder2 ? 0 : 1;

		// Codes never exceed 12 bits, so every table holds 4096 entries.
		const int maxBits = 12;
		// Prefix code of each entry in the string table.
		int[] XtraPrefixCode = new int[1 << maxBits];
		// The LZW string table is indexed by its keys, which are (nearly) dense.
		byte[] PostFix = new byte[1 << maxBits];
		// PreFix holds the first byte of each string and PostFix its last byte; XtraPrefixCode
		// links to the string one byte shorter.
		byte[] PreFix = new byte[1 << maxBits];
		// The cumulative length of each code.
		int[] CodeLength = new int[1 << maxBits];

		// Initialize the string table to plain pixel values - The next two codes are clear and end-of-information.
		int NextCode;
		for (NextCode = 0; NextCode < 256; NextCode++)
		{
			PreFix[NextCode] = PostFix[NextCode] = (byte)NextCode;
			CodeLength[NextCode] = 1;
		}
		// Codes 0x100 and 0x101 are reserved, so the first free entry is 0x102.
		NextCode = 0x102;
		int CodeSize = 9, OldCode = -1;

		int outPos = 0, inByte = 0;
		// Holds fewer than CodeSize + 8 unread bits. In MSB-first mode, consumed bits stay above
		// them and are masked off.
		ulong inBuffer = 0;
		int inBits = 0;

		// Fetch the next code from the input bit stream.
		while (outPos < output.Length)
		{
			while (inBits < CodeSize && inByte < input.Length)
			{
				if (fillOrder2)
					inBuffer |= (ulong)input[inByte++] << inBits;
				else
					inBuffer = inBuffer << 8 | input[inByte++];
				inBits += 8;
			}
			// A trailing partial code is dropped, and the rest of output keeps its prior contents.
			if (inBits < CodeSize) break; // no more input data

			// LSB-first takes the lowest bits. MSB-first takes the CodeSize bits just below the
			// unread top.
			int NewCode = fillOrder2 ? (int)inBuffer & ((1 << CodeSize) - 1) : (int)(inBuffer >> inBits - CodeSize) & ((1 << CodeSize) - 1);
			if (fillOrder2)
				inBuffer >>= CodeSize;
			inBits -= CodeSize;
			// Handle clear and EOI markers.
			if (NewCode == 0x101) break;
			if (NewCode == 0x100)
			{
				// Entries above 0x101 are stale after a clear. They are overwritten before any
				// code may refer to them.
				NextCode = 0x102;
				CodeSize = 9;
				OldCode = -1;
				continue;
			}

			// Add a new entry in the string table
			if (OldCode < 0)
			{
				// The first code after a clear must be a literal byte; anything else ends
				// decoding.
				if (NewCode > 0xff) break;
				output[outPos++] = (byte)NewCode;
				OldCode = NewCode;
			}
			else
			{
				int code = -1;
				if (NextCode < 1 << maxBits)
				{
					// A code may name at most the entry being added now; higher codes end
					// decoding.
					if (NewCode > NextCode) break;
					code = NextCode++;
					XtraPrefixCode[code] = OldCode;
					// If the code is the entry being created, its string ends with the first byte
					// of the previous string.
					PostFix[code] = PreFix[NewCode == code ? OldCode : NewCode];
					PreFix[code] = PreFix[OldCode];
					CodeLength[code] = CodeLength[OldCode] + 1;
				}
				else if (NewCode >= 1 << maxBits) break;

				// Copy the string corresponding to the new code to the output
				int NewCodeSize = CodeLength[NewCode];
				// Strings are written back to front along the prefix chain. For example, a 3-byte
				// string at outPos 10 fills 12, 11, then 10. Bytes past the end of output are
				// skipped.
				int OutputPointer = outPos + NewCodeSize;
				int TempCode = NewCode;
				while (--OutputPointer >= outPos)
				{
					if (OutputPointer < output.Length)
						output[OutputPointer] = PostFix[TempCode];
					TempCode = XtraPrefixCode[TempCode];
				}

				// Clamped so the outer loop stops once output is full.
				outPos = Math.Min(outPos + NewCodeSize, output.Length);
				OldCode = NewCode;
				// Example: MSB-first switches to 10 bits when NextCode reaches 511, LSB-first at
				// 512. Once the table is full, no entries are added and the width stays at 12.
				if (NextCode + addOneIfLsb >= 1 << CodeSize && CodeSize < maxBits)
					CodeSize++;
			}
		}
	}
	#endregion

	#region PackBits

	/// <summary>
	/// A header byte n from 0 to 127 copies n + 1 literal bytes. A header from -1 to -127 repeats
	/// the next byte 1 - n times, and -128 is skipped.
	/// </summary>
	public static void DecompressPackBits(ReadOnlySpan<byte> input, byte[] output)
	{
		int inPos = 0, outPos = 0;
		while (inPos < input.Length && outPos < output.Length)
		{
			int c = (sbyte)input[inPos++];
			if (c >= 0)
			{
				int n = Math.Min(Math.Min(c + 1, input.Length - inPos), output.Length - outPos);
				input.Slice(inPos, n).CopyTo(output.AsSpan(outPos));
				// Advances past the whole literal run even if it was cut short, which ends the
				// loop.
				inPos += c + 1;
				outPos += n;
			}
			else if (c != -128 && inPos < input.Length)
			{
				byte value = input[inPos++];
				// For example, header -3 repeats the next byte 4 times.
				int n = Math.Min(1 - c, output.Length - outPos);
				output.AsSpan(outPos, n).Fill(value);
				outPos += n;
			}
		}
	}
	#endregion

	#region Deflate

	/// <summary>
	/// Expects zlib-wrapped data. Corrupt data is logged and short data stops early; either way,
	/// bytes not yet decoded stay as they were.
	/// </summary>
	public static void DecompressDeflate(byte[] input, byte[] output)
	{
		try
		{
			using var zs = new ZLibStream(new MemoryStream(input), CompressionMode.Decompress);
			zs.ReadAtLeast(output, output.Length, throwOnEndOfStream: false);
		}
		catch (InvalidDataException ex)
		{
			Util.log("Error while decompressing TIFF Deflate data: " + ex.Message);
		}
	}
	#endregion

	#region FillOrder 2 bit reversal

	/// <summary>
	/// Reverses the bit order inside every byte in place, so 0x01 becomes 0x80.
	/// </summary>
	public static void ReverseBits(byte[] data)
	{
		for (int i = 0; i < data.Length; i++)
		{
			uint mask = data[i];
			// Integer arithmetic trick: https://stackoverflow.com/a/30308208
			data[i] = (byte)((mask * 0x0202020202 & 0x010884422010) % 1023);
		}
	}
	#endregion

	#region Predictors

	/// <summary>Horizontal differencing: every sample is added to the same sample of the previous pixel.</summary>
	public static void UndoHorizontalPredictor(byte[] data, int rows, int rowBytes, int samplesPerPixel, int bitsPerSample, bool bigEndian)
	{
		int bytesPerSample = bitsPerSample / 8;
		// Samples must be whole bytes and a power of two up to 8 bytes, so 16 bits passes and 24
		// bits does not.
		if (bitsPerSample % 8 != 0 || bytesPerSample > 8 || (bytesPerSample & (bytesPerSample - 1)) != 0)
			throw new ImageDecodeException("Unsupported bit depth for the TIFF horizontal predictor: " + bitsPerSample);
		int bytesPerPixel = samplesPerPixel * bytesPerSample;

		for (int row = 0; row < rows; row++)
		{
			int rowOffset = row * rowBytes;
			// Bytes that do not form a whole pixel are left alone. For example, 10 bytes of 3-byte
			// pixels restores 9.
			int rowEnd = rowOffset + (rowBytes - rowBytes % bytesPerPixel);
			if (bytesPerSample == 1)
			{
				// The first pixel of each row is stored as is. Each later byte adds the already
				// restored byte one pixel back, wrapping modulo 256.
				for (int i = rowOffset + bytesPerPixel; i < rowEnd; i++)
					data[i] += data[i - bytesPerPixel];
			}
			else
			{
				for (int i = rowOffset + bytesPerPixel; i < rowEnd; i += bytesPerSample)
				{
					// A sum that carries past the sample width is truncated by WriteSample, giving
					// the same wraparound as 8-bit samples.
					ulong value = ReadSample(data, i, bytesPerSample, bigEndian) + ReadSample(data, i - bytesPerPixel, bytesPerSample, bigEndian);
					WriteSample(data, i, bytesPerSample, bigEndian, value);
				}
			}
		}
	}

	/// <summary>Floating point predictor: horizontal differencing of bytes, followed by re-interleaving the byte planes of every row into samples.</summary>
	public static void UndoFloatPredictor(byte[] data, int rows, int rowBytes, int samplesPerPixel, int bitsPerSample, int width, bool bigEndian)
	{
		int bytesPerSample = bitsPerSample / 8;
		int samples = width * samplesPerPixel;
		int rowDataBytes = samples * bytesPerSample;
		// Every row must hold all its samples; padding after rowDataBytes stays untouched.
		if (bitsPerSample % 8 != 0 || rowDataBytes > rowBytes)
			throw new ImageDecodeException("Unsupported bit depth for the TIFF floating point predictor: " + bitsPerSample);
		var tmp = new byte[rowDataBytes];

		for (int row = 0; row < rows; row++)
		{
			int rowOffset = row * rowBytes;

			// Byte differencing over the whole row.
			for (int i = rowOffset + samplesPerPixel; i < rowOffset + rowDataBytes; i++)
				data[i] += data[i - samplesPerPixel];

			// Re-interleaving from `[depth][width]` byte planes to `[width][depth]` samples.
			Array.Copy(data, rowOffset, tmp, 0, rowDataBytes);
			for (int sample = 0; sample < samples; sample++)
			{
				for (int depth = 0; depth < bytesPerSample; depth++)
				{
					// Plane 0 lands in the first byte for big-endian output and in the last byte
					// for little-endian output.
					int destIdx = bigEndian ? depth : bytesPerSample - 1 - depth;
					data[rowOffset + sample * bytesPerSample + depth] = tmp[destIdx * samples + sample];
				}
			}
		}
	}

	/// <summary>Reads a TIFF sample in either byte order.</summary>
	public static ulong ReadSample(byte[] data, int pos, int bytes, bool bigEndian)
	{
		ulong value = 0;
		for (int k = 0; k < bytes; k++)
			value |= (ulong)data[pos + (bigEndian ? bytes - 1 - k : k)] << 8 * k;
		return value;
	}

	/// <summary>Writes a TIFF sample in either byte order, truncating it to <paramref name="bytes"/> bytes.</summary>
	public static void WriteSample(byte[] data, int pos, int bytes, bool bigEndian, ulong value)
	{
		for (int k = 0; k < bytes; k++)
			data[pos + (bigEndian ? bytes - 1 - k : k)] = (byte)(value >> 8 * k);
	}
	#endregion
}
