/*
 * Parses a TIFF or BigTIFF header, then follows the chain of directory offsets, reading each
 * directory in order through TiffDirectory.Read. The ReadU16/32/64 helpers decode integers in the
 * file's byte order and are shared with the directories, so BigEndian must be set before any
 * multi-byte read.
 */
using System.Buffers.Binary;
namespace TalnoBex.ImageFormats;

/// <summary>An entire TIFF file and all of its image directories.</summary>
internal sealed class TiffFile
{
	public readonly byte[] Data;
	public readonly bool BigEndian, BigTiff;
	public readonly List<TiffDirectory> Directories = new();

	public TiffFile(byte[] data)
	{
		Data = data;
		if (data.Length < 8 || !TiffReader.HasSignature(data))
			throw new ImageDecodeException("This is not a valid TIFF file.");
		// Set before ReadU16 is first called, so the version word is decoded in the right order.
		BigEndian = data[0] == 0x4D;
		// A version of 43 marks BigTIFF with 8-byte offsets and counts.
		BigTiff = ReadU16(2) == 43;

		if (BigTiff && (data.Length < 16 || ReadU16(4) != 8))
			throw new ImageDecodeException("Unsupported BigTIFF offset size.");

		// The header holds the offset of the first IFD.
		long nextOffset = BigTiff ? unchecked((long)ReadU64(8)) : ReadU32(4);

		var visited = new HashSet<long>();
		// An offset of 0 ends the chain, and the visited set plus the 65536 cap stop looping or
		// endless chains.
		while (nextOffset > 0 && visited.Add(nextOffset) && Directories.Count < 65536)
		{
			var dir = TiffDirectory.Read(this, nextOffset, out nextOffset);
			if (dir == null) break;
			Directories.Add(dir);
		}
		if (Directories.Count == 0)
			throw new ImageDecodeException("TIFF file contains no images.");
	}

	public int ReadU16(long pos) => BigEndian
		? BinaryPrimitives.ReadUInt16BigEndian(Data.AsSpan((int)pos)) : BinaryPrimitives.ReadUInt16LittleEndian(Data.AsSpan((int)pos));
	public uint ReadU32(long pos) => BigEndian
		? BinaryPrimitives.ReadUInt32BigEndian(Data.AsSpan((int)pos)) : BinaryPrimitives.ReadUInt32LittleEndian(Data.AsSpan((int)pos));
	public ulong ReadU64(long pos) => BigEndian
		? BinaryPrimitives.ReadUInt64BigEndian(Data.AsSpan((int)pos)) : BinaryPrimitives.ReadUInt64LittleEndian(Data.AsSpan((int)pos));
}
