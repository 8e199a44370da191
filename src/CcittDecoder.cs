namespace TalnoBex.ImageFormats;

/// <summary>
/// Decodes CCITT T.4 (modified Huffman, Group 3) and T.6 (Group 4) bilevel data into one byte a pixel, 1 for
/// black and 0 for white. Damaged or short data keeps the rows decoded so far and leaves the rest white.
/// </summary>
internal static class CcittDecoder
{
	/// <summary>Compression 2: one-dimensional rows with no EOL codes, each starting on a byte boundary.</summary>
	public static byte[] DecodeModifiedHuffman(byte[] data, int offset, int length, int width, int rows, bool lsbFirst)
	{
		var reader = new BitReader(data, offset, length, lsbFirst);
		var output = new byte[width * rows];
		var changes = new List<int>();
		for (int row = 0; row < rows; row++)
		{
			if (!DecodeRow1D(reader, width, changes))
				return Damaged(output, row, "modified Huffman");
			Paint(output, row, width, changes);
			reader.Align();
		}
		return output;
	}

	/// <summary>Compression 3: rows behind EOL codes, each one-dimensional, or with a tag bit when two-dimensional.</summary>
	public static byte[] DecodeG3(byte[] data, int offset, int length, int width, int rows, bool lsbFirst, bool twoDimensional)
	{
		var reader = new BitReader(data, offset, length, lsbFirst);
		var output = new byte[width * rows];
		var reference = new List<int>();
		var changes = new List<int>();
		for (int row = 0; row < rows; row++)
		{
			reader.SkipEol();
			bool ok = twoDimensional && reader.Read() == 0
				? DecodeRow2D(reader, width, reference, changes, out _)
				: DecodeRow1D(reader, width, changes);
			if (!ok)
				return Damaged(output, row, "Group 3");
			Paint(output, row, width, changes);
			(reference, changes) = (changes, reference);
		}
		return output;
	}

	/// <summary>Compression 4: every row two-dimensional, the first against an all-white row.</summary>
	public static byte[] DecodeG4(byte[] data, int offset, int length, int width, int rows, bool lsbFirst)
	{
		var reader = new BitReader(data, offset, length, lsbFirst);
		var output = new byte[width * rows];
		var reference = new List<int>();
		var changes = new List<int>();
		for (int row = 0; row < rows; row++)
		{
			if (!DecodeRow2D(reader, width, reference, changes, out bool endOfBlock))
				return endOfBlock ? output : Damaged(output, row, "Group 4");
			Paint(output, row, width, changes);
			(reference, changes) = (changes, reference);
		}
		return output;
	}

	private static byte[] Damaged(byte[] output, int row, string kind)
	{
		Util.log("TIFF: damaged or short CCITT " + kind + " data; rows from " + row + " on are left white.");
		return output;
	}

	// A row is held as its changing elements: the positions where the colour differs from the pixel before,
	// starting from white. Even entries turn to black, odd ones back to white.
	private static void Paint(byte[] output, int row, int width, List<int> changes)
	{
		for (int i = 0; i < changes.Count; i += 2)
		{
			int end = i + 1 < changes.Count ? changes[i + 1] : width;
			output.AsSpan(row * width + changes[i], end - changes[i]).Fill(1);
		}
	}

	// Two changes at one position cancel out.
	private static void AddChange(List<int> changes, int position, int width)
	{
		if (position >= width) return;
		if (changes.Count > 0 && changes[^1] == position) changes.RemoveAt(changes.Count - 1);
		else changes.Add(position);
	}

	private static bool DecodeRow1D(BitReader reader, int width, List<int> changes)
	{
		changes.Clear();
		int x = 0;
		for (bool white = true; x < width; white = !white)
		{
			int run = ReadRun(reader, white);
			if (run < 0) return false;
			x = Math.Min(x + run, width);
			AddChange(changes, x, width);
		}
		return true;
	}

	private static bool DecodeRow2D(BitReader reader, int width, List<int> reference, List<int> changes, out bool endOfBlock)
	{
		changes.Clear();
		endOfBlock = false;
		// a0 starts on an imaginary white element just before the row.
		int a0 = -1, next = 0;
		bool white = true;
		while (a0 < width)
		{
			// b1 is the first changing element on the reference row right of a0 and of the opposite colour to
			// a0's; b2 the next one. The reference row's elements rise, and so does a0.
			while (next < reference.Count && reference[next] <= a0) next++;
			int i = (next % 2 == 0) == white ? next : next + 1;
			int b1 = i < reference.Count ? reference[i] : width;
			int b2 = i + 1 < reference.Count ? reference[i + 1] : width;
			int start = Math.Max(a0, 0);

			int mode = reader.ReadCode(Modes);
			if (mode == Pass)
			{
				a0 = b2;
			}
			else if (mode == Horizontal)
			{
				int run1 = ReadRun(reader, white), run2 = run1 < 0 ? -1 : ReadRun(reader, !white);
				if (run2 < 0) return false;
				int a1 = Math.Min(start + run1, width);
				a0 = Math.Min(a1 + run2, width);
				AddChange(changes, a1, width);
				AddChange(changes, a0, width);
			}
			else if (mode is >= -3 and <= 3)
			{
				int a1 = b1 + mode;
				if (a1 < start || a1 > width) return false;
				AddChange(changes, a1, width);
				a0 = a1;
				white = !white;
			}
			else
			{
				endOfBlock = mode == Eol && a0 < 0;
				return false;
			}
		}
		return true;
	}

	// A terminating code ends a run; make-up codes before it add to it.
	private static int ReadRun(BitReader reader, bool white)
	{
		int run = 0;
		while (true)
		{
			int code = reader.ReadCode(white ? WhiteCodes : BlackCodes);
			if (code < 0) return -1;
			run += code;
			if (code < 64) return run;
		}
	}

	private sealed class BitReader
	{
		private readonly byte[] data;
		private readonly long end;
		private readonly bool lsbFirst;
		private long position;

		public BitReader(byte[] data, int offset, int length, bool lsbFirst)
		{
			this.data = data;
			this.lsbFirst = lsbFirst;
			position = (long)offset * 8;
			end = (long)(offset + length) * 8;
		}

		/// <summary>The next bit, or -1 past the end of the data.</summary>
		public int Read()
		{
			if (position >= end) return -1;
			int b = data[position >> 3], bit = (int)(position++ & 7);
			return (lsbFirst ? b >> bit : b >> (7 - bit)) & 1;
		}

		public void Align() => position = (position + 7) & ~7L;

		/// <summary>Passes over an EOL code (eleven or more zero bits, then a one) if one comes next.</summary>
		public void SkipEol()
		{
			long start = position;
			int zeros = 0, bit;
			while ((bit = Read()) == 0) zeros++;
			if (zeros < 11 || bit != 1) position = start;
		}

		/// <summary>Reads a code of the table, keyed by its length and bits; NoCode if none matches.</summary>
		public int ReadCode(Dictionary<int, int> table)
		{
			int code = 0;
			for (int length = 1; length <= 13; length++)
			{
				int bit = Read();
				if (bit < 0) return NoCode;
				code = code << 1 | bit;
				if (table.TryGetValue(length << 16 | code, out int value)) return value;
			}
			return NoCode;
		}
	}

	// ----- Code tables (ITU-T T.4) ------------------------------------------

	private const int Pass = 100, Horizontal = 101, Eol = 102, Extension = 103, NoCode = int.MinValue;

	private static readonly Dictionary<int, int> Modes = Table(
		("0001", Pass), ("001", Horizontal), ("1", 0), ("011", 1), ("000011", 2), ("0000011", 3),
		("010", -1), ("000010", -2), ("0000010", -3), ("0000001", Extension), ("000000000001", Eol));

	private static readonly string[] WhiteTerminating =
	{
		"00110101", "000111", "0111", "1000", "1011", "1100", "1110", "1111", "10011", "10100", "00111", "01000",
		"001000", "000011", "110100", "110101", "101010", "101011", "0100111", "0001100", "0001000", "0010111",
		"0000011", "0000100", "0101000", "0101011", "0010011", "0100100", "0011000", "00000010", "00000011",
		"00011010", "00011011", "00010010", "00010011", "00010100", "00010101", "00010110", "00010111", "00101000",
		"00101001", "00101010", "00101011", "00101100", "00101101", "00000100", "00000101", "00001010", "00001011",
		"01010010", "01010011", "01010100", "01010101", "00100100", "00100101", "01011000", "01011001", "01011010",
		"01011011", "01001010", "01001011", "00110010", "00110011", "00110100",
	};

	// Runs of 64 to 1728, in steps of 64.
	private static readonly string[] WhiteMakeUp =
	{
		"11011", "10010", "010111", "0110111", "00110110", "00110111", "01100100", "01100101", "01101000",
		"01100111", "011001100", "011001101", "011010010", "011010011", "011010100", "011010101", "011010110",
		"011010111", "011011000", "011011001", "011011010", "011011011", "010011000", "010011001", "010011010",
		"011000", "010011011",
	};

	private static readonly string[] BlackTerminating =
	{
		"0000110111", "010", "11", "10", "011", "0011", "0010", "00011", "000101", "000100", "0000100", "0000101",
		"0000111", "00000100", "00000111", "000011000", "0000010111", "0000011000", "0000001000", "00001100111",
		"00001101000", "00001101100", "00000110111", "00000101000", "00000010111", "00000011000", "000011001010",
		"000011001011", "000011001100", "000011001101", "000001101000", "000001101001", "000001101010",
		"000001101011", "000011010010", "000011010011", "000011010100", "000011010101", "000011010110",
		"000011010111", "000001101100", "000001101101", "000011011010", "000011011011", "000001010100",
		"000001010101", "000001010110", "000001010111", "000001100100", "000001100101", "000001010010",
		"000001010011", "000000100100", "000000110111", "000000111000", "000000100111", "000000101000",
		"000001011000", "000001011001", "000000101011", "000000101100", "000001011010", "000001100110",
		"000001100111",
	};

	private static readonly string[] BlackMakeUp =
	{
		"0000001111", "000011001000", "000011001001", "000001011011", "000000110011", "000000110100",
		"000000110101", "0000001101100", "0000001101101", "0000001001010", "0000001001011", "0000001001100",
		"0000001001101", "0000001110010", "0000001110011", "0000001110100", "0000001110101", "0000001110110",
		"0000001110111", "0000001010010", "0000001010011", "0000001010100", "0000001010101", "0000001011010",
		"0000001011011", "0000001100100", "0000001100101",
	};

	// Runs of 1792 to 2560, shared by both colours.
	private static readonly string[] ExtendedMakeUp =
	{
		"00000001000", "00000001100", "00000001101", "000000010010", "000000010011", "000000010100",
		"000000010101", "000000010110", "000000010111", "000000011100", "000000011101", "000000011110",
		"000000011111",
	};

	private static readonly Dictionary<int, int> WhiteCodes = RunTable(WhiteTerminating, WhiteMakeUp);
	private static readonly Dictionary<int, int> BlackCodes = RunTable(BlackTerminating, BlackMakeUp);

	private static Dictionary<int, int> RunTable(string[] terminating, string[] makeUp)
	{
		var codes = new List<(string, int)>();
		for (int run = 0; run < terminating.Length; run++) codes.Add((terminating[run], run));
		for (int k = 0; k < makeUp.Length; k++) codes.Add((makeUp[k], 64 * (k + 1)));
		for (int k = 0; k < ExtendedMakeUp.Length; k++) codes.Add((ExtendedMakeUp[k], 1792 + 64 * k));
		return Table(codes.ToArray());
	}

	private static Dictionary<int, int> Table(params (string bits, int value)[] codes)
	{
		var table = new Dictionary<int, int>();
		foreach (var (bits, value) in codes)
			table.Add(bits.Length << 16 | Convert.ToInt32(bits, 2), value);
		return table;
	}
}
