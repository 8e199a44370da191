/*
 * Names the numbers that give a TIFF field's value type; 13 and 16 to 18 are the IFD-offset and
 * 64-bit types.
 */
namespace TalnoBex.ImageFormats;

/// <summary>TIFF field type numbers.</summary>
internal static class TiffTag
{
	public const int TypeByte = 1, TypeAscii = 2, TypeShort = 3, TypeLong = 4, TypeRational = 5, TypeSByte = 6,
		TypeUndefined = 7, TypeSShort = 8, TypeSLong = 9, TypeSRational = 10, TypeFloat = 11, TypeDouble = 12,
		TypeIfdOffset = 13, TypeLong8 = 16, TypeSLong8 = 17, TypeIfdOffset8 = 18;
}
