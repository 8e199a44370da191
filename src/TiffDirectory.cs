namespace TalnoBex.ImageFormats;

/// <summary>One Image File Directory (IFD) - The metadata of a single image in a TIFF file.</summary>
internal sealed class TiffDirectory
{
	private readonly TiffFile file;
	private readonly Dictionary<int, Entry> entries = new();

	private TiffDirectory(TiffFile file) => this.file = file;

	/// <summary>
	/// Types of size 0 are skipped when directories are read.
	/// </summary>
	private static int TypeSize(int type) => type switch
	{
		TiffTag.TypeByte or TiffTag.TypeAscii or TiffTag.TypeSByte or TiffTag.TypeUndefined => 1,
		TiffTag.TypeShort or TiffTag.TypeSShort => 2,
		TiffTag.TypeLong or TiffTag.TypeSLong or TiffTag.TypeFloat or TiffTag.TypeIfdOffset => 4,
		TiffTag.TypeRational or TiffTag.TypeSRational or TiffTag.TypeDouble
			or TiffTag.TypeLong8 or TiffTag.TypeSLong8 or TiffTag.TypeIfdOffset8 => 8,
		_ => 0, // unknown field type, ignored
	};

	/// <summary>Reads the directory at <paramref name="offset"/> and also outputs the offset of the next one, or 0 if this is the last.</summary>
	public static TiffDirectory Read(TiffFile file, long offset, out long nextOffset)
	{
		nextOffset = 0;
		// Classic files use a 2-byte entry count, 12-byte entries and 4-byte value fields; BigTIFF
		// uses 8, 20 and 8.
		int offsetSize = file.BigTiff ? 8 : 2, entrySize = file.BigTiff ? 20 : 12, countSize = file.BigTiff ? 8 : 4;
		long fileSize = file.Data.Length;
		if (offset < 0 || offset > fileSize - offsetSize)
			return null;

		long entryCount = file.BigTiff
			? (long)Math.Min(file.ReadU64(offset), long.MaxValue) : file.ReadU16(offset);
		long pos = offset + offsetSize;

		// Calculate how many entries can possibly fit in the file to ensure that this loop terminates.
		entryCount = Math.Min(entryCount, (fileSize - pos) / entrySize);
		var dir = new TiffDirectory(file);
		for (long t = 0; t < entryCount; t++, pos += entrySize)
		{
			int tag = file.ReadU16(pos), type = file.ReadU16(pos + 2);
			long count = (long)(file.BigTiff ? Math.Min(file.ReadU64(pos + 4), long.MaxValue) : file.ReadU32(pos + 4));
			long contentPos = pos + (file.BigTiff ? 12 : 8);

			int typeSize = TypeSize(type);
			if (typeSize == 0) continue;
			// Values that fit the value field are stored inline. For example, two classic SHORTs
			// fit in 4 bytes, while three SHORTs are stored at an offset.
			long dataPos = (long)(count * typeSize <= countSize ? (ulong)contentPos
				: file.BigTiff ? Math.Min(file.ReadU64(contentPos), long.MaxValue) : file.ReadU32(contentPos));
			// Entries whose data would run past the file end are dropped; for a duplicate tag, the
			// first entry wins.
			if (count <= (fileSize - Math.Min(dataPos, fileSize)) / typeSize) // No overflows
				dir.entries.TryAdd(tag, new(type, count, dataPos));
		}
		// If the directory is truncated, nextOffset stays 0 and the chain ends.
		if (pos <= fileSize - countSize)
			nextOffset = (long)(file.BigTiff ? Math.Min(file.ReadU64(pos), long.MaxValue) : file.ReadU32(pos));
		return dir;
	}

	public bool Has(int tag) => entries.ContainsKey(tag);

	/// <summary>Reads the first component of a numeric field.</summary>
	public long GetLong(int tag, long defaultValue = 0)
	{
		var values = GetLongs(tag);
		// Returns the default for an absent or empty field.
		return values == null || values.Length == 0 ? defaultValue : values[0];
	}

	/// <summary>Reads every component of an integer field.</summary>
	public long[] GetLongs(int tag)
	{
		if (!entries.TryGetValue(tag, out var entry)) return null;
		var values = new long[entry.Count];
		for (int k = 0; k < entry.Count; k++)
		{
			long pos = entry.Offset + (long)k * TypeSize(entry.Type);
			values[k] = entry.Type switch
			{
				TiffTag.TypeByte or TiffTag.TypeUndefined => file.Data[pos],
				TiffTag.TypeSByte => (sbyte)file.Data[pos],
				TiffTag.TypeShort => file.ReadU16(pos),
				TiffTag.TypeSShort => (short)file.ReadU16(pos),
				TiffTag.TypeLong or TiffTag.TypeIfdOffset => file.ReadU32(pos),
				TiffTag.TypeSLong => (int)file.ReadU32(pos),
				TiffTag.TypeLong8 or TiffTag.TypeSLong8 or TiffTag.TypeIfdOffset8 => unchecked((long)file.ReadU64(pos)),
				_ => throw new ImageDecodeException("TIFF field " + tag + " has an unexpected type."),
			};
		}
		return values;
	}

	/// <summary>Reads every component of a floating point field, converting rationals to doubles.</summary>
	public double[] GetDoubles(int tag)
	{
		if (!entries.TryGetValue(tag, out var entry)) return null;
		var values = new double[entry.Count];
		for (int k = 0; k < entry.Count; k++)
		{
			long pos = entry.Offset + (long)k * TypeSize(entry.Type);
			switch (entry.Type)
			{
				case TiffTag.TypeRational or TiffTag.TypeSRational:
					double num = entry.Type == 5 ? file.ReadU32(pos) : (int)file.ReadU32(pos);
					double div = entry.Type == 5 ? file.ReadU32(pos + 4) : (int)file.ReadU32(pos + 4);
					// A zero denominator yields 0 rather than infinity or NaN.
					values[k] = div == 0 ? 0 : num / div;
					break;
				case TiffTag.TypeFloat:
					values[k] = BitConverter.Int32BitsToSingle((int)file.ReadU32(pos));
					break;
				case TiffTag.TypeDouble:
					values[k] = BitConverter.Int64BitsToDouble(unchecked((long)file.ReadU64(pos)));
					break;
				default:
					// Integer types return the whole field as integers on the first element.
					return Array.ConvertAll(GetLongs(tag), static v => (double)v);
			}
		}
		return values;
	}

	/// <summary>Reads a field's raw bytes (for BYTE and ASCII fields).</summary>
	public byte[] GetBytes(int tag) => entries.TryGetValue(tag, out var entry)
		? file.Data.AsSpan((int)entry.Offset, (int)(entry.Count * TypeSize(entry.Type))).ToArray() : null;

	/// <summary>
	/// Offset is the absolute file position of the first value, whether inline or not.
	/// </summary>
	private readonly struct Entry
	{
		public readonly int Type;
		public readonly long Count;
		public readonly long Offset;

		public Entry(int type, long count, long offset)
		{
			Type = type;
			Count = count;
			Offset = offset;
		}
	}
}
