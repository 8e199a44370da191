namespace TalnoBex.ImageFormats;

/// <summary>
/// Decoder for the Tagged Image File Format, classic TIFF and BigTIFF.
/// </summary>
/// <remarks>
/// <para>
/// Reads both byte orders, chunky and planar organisation, stripped and tiled
/// layout, multiple pages (directories), both fill orders and the bilevel,
/// grayscale, palette, RGB, separated (CMYK), YCbCr, CIE and ICC L*a*b* and
/// transparency mask photometric interpretations.
/// </para>
/// <para>Compression support:</para>
/// <list type="bullet">
/// <item>1 - uncompressed</item>
/// <item>2, 3, 4 - CCITT modified Huffman, Group 3 and Group 4 fax (bilevel)</item>
/// <item>5 - LZW</item>
/// <item>6 - JPEG, old style</item>
/// <item>7 - JPEG, with shared tables</item>
/// <item>8, 32946 - Deflate</item>
/// <item>32773 - PackBits</item>
/// <item>33003, 33005, 34712 - JPEG 2000</item>
/// </list>
/// <para>
/// Predictors 2 (horizontal differencing) and 3 (floating point differencing)
/// are undone; unsigned and signed integer samples up to 32 bits, floating
/// point samples of 16, 24, 32 and 64 bits (rescaled when out of range),
/// ExtraSamples alpha (associated and unassociated) and subsampled YCbCr are
/// supported.
/// </para>
/// </remarks>
public static class TiffReader
{
    /// <summary>Decodes the first page of a TIFF image stream.</summary>
    public static ImageData Load(Stream stream) => Load(stream, 0);

    /// <summary>Decodes a single page (zero-based directory index) of a TIFF image stream.</summary>
    public static ImageData Load(Stream stream, int page)
    {
        // The whole stream is read before the page index is checked. This range error is thrown
        // outside Guard, so the caller receives it as is rather than as ImageDecodeException.
        var file = Open(stream);
        if (page < 0 || page >= file.Directories.Count)
            throw new ArgumentOutOfRangeException(nameof(page),
                "Page " + page + " is out of range; the image has " + file.Directories.Count + " page(s).");
        return Guard(() => new TiffPage(file, file.Directories[page]).Decode());
    }

    /// <summary>Tests whether a header is a TIFF header.</summary>
    internal static bool HasSignature(byte[] header)
        => header.Length >= 4
            && ((header[0] == 0x49 && header[1] == 0x49 && (header[2] is 0x2A or 0x2B) && header[3] == 0)
            || (header[0] == 0x4D && header[1] == 0x4D && header[2] == 0 && (header[3] is 0x2A or 0x2B)));

    private static TiffFile Open(Stream stream)
    {
        byte[] data;
        // Copies from the stream's current position to its end and leaves the stream open.
        using (var ms = new MemoryStream()) { stream.CopyTo(ms); data = ms.ToArray(); }
        return Guard(() => new TiffFile(data));
    }

    // Header, directory and codec parsing run on untrusted input; convert the
    // bounds and format failures they can throw into one decoder exception.
    private static T Guard<T>(Func<T> func)
    {
        // Only the listed types are converted, ArgumentOutOfRangeException included as an
        // ArgumentException. ImageDecodeException and all other types propagate unchanged.
        try { return func(); }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or OverflowException or InvalidDataException)
        { throw new ImageDecodeException("Invalid TIFF file: " + e.Message); }
    }
}
