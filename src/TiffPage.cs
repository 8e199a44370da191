/*
 * Decodes one TIFF image directory into a BGRA image in a fixed order that Decode runs. ReadLayout
 * reads the tags, checks them and sizes one bit buffer per plane. DecodeChunks decompresses each
 * strip or tile and copies its bits into those buffers through PlaceChunk. ToBgra then reads
 * samples back with GetSample, scales them with ToUnit and maps them to colour through a
 * ColorMapping, and Reorient applies the Orientation tag. The fields set by ReadLayout are shared
 * state that every later step reads. A codec that hands back converted colour sets
 * codecConvertedColor, which makes ToBgra treat the page as RGB.
 */
namespace TalnoBex.ImageFormats;

/// <summary>
/// Decodes a single TIFF page (one image directory) into a BGRA
/// <see cref="ImageData"/>. Samples are conceptually rows of integer values of
/// varying bit depth, split per the standard into strips or tiles - optionally
/// spread across separate planes - and are colour mapped by photometric
/// interpretation (bilevel, grayscale, palette, RGB, CMYK, YCbCr, L*a*b*).
/// Compression is delegated to the TIFF codecs and the JPEG and JPEG 2000
/// decoders of this library.
/// </summary>
internal sealed class TiffPage
{
    /// <summary>
    /// Holds the whole file's bytes and its byte order; chunk offsets are indexes into its Data.
    /// </summary>
    private readonly TiffFile file;
    private readonly TiffDirectory dir;

    private int width;
    private int height;
    private int samplesPerPixel;
    private int compression;
    private int photometric;
    /// <summary>
    /// Only 2 is treated as separate planes; any other value is read as chunky (interleaved) data.
    /// </summary>
    private int planar;
    private int predictor;
    private int sampleFormat;
    private int[] bitsPerSample = [];
    private bool lsbFirst;
    private bool tiled;
    /// <summary>
    /// For strips the chunk width is the image width, so only tiles split a row into several
    /// chunks.
    /// </summary>
    private int chunkWidth;
    private int chunkHeight;
    private int chunksAcross;
    private int chunksDown;
    /// <summary>
    /// Offsets and byte counts are indexed plane by plane: entry plane * chunksPerPlane + c, with
    /// chunks in row-major order within a plane.
    /// </summary>
    private long[] chunkOffsets = [];
    private long[] chunkByteCounts = [];
    /// <summary>
    /// Stays 1 (no chroma subsampling) unless the page is YCbCr that is not JPEG-compressed.
    /// </summary>
    private int subH = 1;
    private int subV = 1;
    /// <summary>
    /// Set once any chunk's codec returned converted colour; ToBgra then overrides the photometric
    /// value with RGB.
    /// </summary>
    private bool codecConvertedColor;

    // Chunks are decoded into per-plane bit buffers: one shared buffer for
    // chunky data, one per sample for planar data. Keeping the raw sample bits
    // lets sample formats up to 64 bits deep work and avoids any pixel clipping.
    private byte[][] planes = [];
    /// <summary>
    /// Bits per pixel in each plane, the sum of the depths of the samples stored in it.
    /// </summary>
    private int[] planeBits = [];
    private int[] planeRowBytes = [];
    /// <summary>
    /// Together with sampleOffset this locates a sample: for 8-bit chunky RGB the offsets are 0, 8
    /// and 16 in plane 0; for planar data every offset is 0 in its own plane.
    /// </summary>
    private int[] samplePlane = [];
    private int[] sampleOffset = [];

    public TiffPage(TiffFile file, TiffDirectory dir)
    {
        this.file = file;
        this.dir = dir;
    }

    /// <summary>
    /// ReadLayout must run first because both later steps read the fields it fills.
    /// </summary>
    public ImageData Decode()
    {
        ReadLayout();
        DecodeChunks();
        // A missing Orientation defaults to 1, which Reorient leaves as is.
        return Reorient(ToBgra(), (int)dir.GetLong(TiffTags.Orientation, 1));
    }

    private void ReadLayout()
    {
        width = (int)Math.Min(dir.GetLong(TiffTags.ImageWidth), int.MaxValue);
        height = (int)Math.Min(dir.GetLong(TiffTags.ImageLength), int.MaxValue);
        // The output holds 4 bytes per pixel in one array, so the area times 4 must fit an int;
        // 30000 x 30000 gives 3.6e9 and is rejected.
        if (width <= 0 || height <= 0 || (long)width * height * 4 > int.MaxValue)
            throw new ImageDecodeException("TIFF image has invalid dimensions.");

        samplesPerPixel = (int)dir.GetLong(TiffTags.SamplesPerPixel, 1);
        if (samplesPerPixel < 1 || samplesPerPixel > 64)
            throw new ImageDecodeException("Invalid number of TIFF samples per pixel: " + samplesPerPixel);

        // A missing BitsPerSample tag means 1-bit samples.
        long[] bits = dir.GetLongs(TiffTags.BitsPerSample) ?? [1];
        bitsPerSample = new int[samplesPerPixel];
        for (int i = 0; i < samplesPerPixel; i++)
        {
            // When the tag has fewer values than there are samples, its first value is reused: a
            // single 8 on an RGB page gives 8, 8, 8.
            bitsPerSample[i] = (int)(i < bits.Length ? bits[i] : bits.Length == 0 ? 1 : bits[0]);
            if (bitsPerSample[i] < 1 || bitsPerSample[i] > 64)
                throw new ImageDecodeException("Invalid TIFF bits per sample: " + bitsPerSample[i]);
        }

        compression = (int)dir.GetLong(TiffTags.Compression, 1);
        // Default order: CCITT compression gives WhiteIsZero (0), a ColorMap gives palette (3),
        // three or more samples give RGB (2), anything else BlackIsZero (1).
        int photometricDefault = compression is 2 or 3 or 4 ? 0 // CCITT requires it
            : dir.Has(TiffTags.ColorMap) ? 3
            : samplesPerPixel >= 3 ? 2 : 1;
        photometric = (int)dir.GetLong(TiffTags.PhotometricInterpretation, photometricDefault);
        // A single-sample page is chunky whatever the tag says.
        planar = samplesPerPixel > 1 ? (int)dir.GetLong(TiffTags.PlanarConfiguration, 1) : 1; // 1 = chunky
        predictor = (int)dir.GetLong(TiffTags.Predictor, 1);
        // FillOrder 2 stores each byte's bits least significant first; such input is bit-reversed
        // before the non-JPEG codecs run.
        lsbFirst = dir.GetLong(TiffTags.FillOrder, 1) == 2;

        sampleFormat = (int)dir.GetLong(TiffTags.SampleFormat, 1);
        // Formats 1, 2 and 3 are unsigned, signed and floating point; format 4 is decoded as
        // unsigned.
        if (sampleFormat is < 1 or > 3)
        {
            if (sampleFormat != 4) // 4 = undefined: best guess
                throw new ImageDecodeException("Unsupported TIFF sample format: " + sampleFormat);
            sampleFormat = 1;
        }

        foreach (int bits_ in bitsPerSample)
        {
            // Floats must have one of the four widths ToUnit can convert, and integers may be at
            // most 32 bits wide.
            bool ok = sampleFormat == 3
                ? bits_ is 16 or 24 or 32 or 64
                : bits_ <= 32;
            if (!ok) // values are carried in workspace ulongs
                throw new ImageDecodeException("Unsupported TIFF bit depth: " + bits_);
        }

        // Subsampling is read only for non-JPEG YCbCr, because the JPEG decoder deals with chroma
        // itself; a missing tag means 2 x 2.
        if (photometric == 6 && compression is not (6 or 7)) // YCbCr data
        {
            long[] sub = dir.GetLongs(TiffTags.YCbCrSubSampling);
            subH = sub is { Length: > 0 } ? (int)sub[0] : 2;
            subV = sub is { Length: > 1 } ? (int)sub[1] : 2;
            if (subH is not (1 or 2 or 4) || subV is not (1 or 2 or 4))
                throw new ImageDecodeException("Invalid TIFF YCbCr subsampling.");
            // ExpandYCbCrUnits works on bytes and writes three interleaved samples, so subsampled
            // data must be 8-bit, chunky and three-sampled.
            if ((subH > 1 || subV > 1)
                && (samplesPerPixel != 3 || planar != 1 || bitsPerSample[0] != 8))
                throw new ImageDecodeException("Unsupported layout of subsampled TIFF YCbCr data.");
        }

        // A page counts as tiled only when both tile dimension tags are present.
        tiled = dir.Has(TiffTags.TileWidth) && dir.Has(TiffTags.TileLength);
        if (tiled)
        {
            chunkWidth = (int)dir.GetLong(TiffTags.TileWidth);
            chunkHeight = (int)dir.GetLong(TiffTags.TileLength);
            // Each tile is limited to 67108864 pixels.
            if (chunkWidth <= 0 || chunkHeight <= 0
                || (long)chunkWidth * chunkHeight > 67108864L)
                throw new ImageDecodeException("Invalid TIFF tile size.");
        }
        else
        {
            chunkWidth = width;
            long rows = dir.GetLong(TiffTags.RowsPerStrip, height);
            // A missing, non-positive or oversized RowsPerStrip makes the whole image one strip.
            chunkHeight = rows <= 0 || rows > height ? height : (int)rows;
        }
        // Ceiling division: a width of 1000 with 256-pixel tiles gives 4 chunks across, the last
        // one partly outside the image.
        chunksAcross = (width + chunkWidth - 1) / chunkWidth;
        chunksDown = (height + chunkHeight - 1) / chunkHeight;
        // If the expected tag kind is missing, the other kind is tried; with neither, the array is
        // empty and DecodeChunks decodes nothing.
        chunkOffsets = dir.GetLongs(tiled ? TiffTags.TileOffsets : TiffTags.StripOffsets)
            ?? dir.GetLongs(TiffTags.StripOffsets) ?? dir.GetLongs(TiffTags.TileOffsets) ?? [];
        // InferByteCounts reads chunkOffsets, so the offsets must be assigned before this line.
        chunkByteCounts = dir.GetLongs(tiled ? TiffTags.TileByteCounts : TiffTags.StripByteCounts)
            ?? dir.GetLongs(TiffTags.StripByteCounts) ?? dir.GetLongs(TiffTags.TileByteCounts)
            ?? InferByteCounts();

        // Planar data gets one plane per sample; chunky data shares a single plane.
        int planeCount = planar == 2 ? samplesPerPixel : 1;
        planes = new byte[planeCount][];
        planeBits = new int[planeCount];
        planeRowBytes = new int[planeCount];
        samplePlane = new int[samplesPerPixel];
        sampleOffset = new int[samplesPerPixel];
        // Samples are laid out in order within their plane: chunky 8-bit RGBA gives offsets 0, 8,
        // 16, 24 and 32 plane bits.
        for (int s = 0; s < samplesPerPixel; s++)
        {
            int plane = planar == 2 ? s : 0;
            samplePlane[s] = plane;
            sampleOffset[s] = planeBits[plane];
            planeBits[plane] += bitsPerSample[s];
        }
        for (int plane = 0; plane < planeCount; plane++)
        {
            // Each row is rounded up to whole bytes so every row starts on a byte boundary; 10
            // pixels at 1 bit take 2 bytes.
            long rowBytes = ((long)width * planeBits[plane] + 7) / 8;
            if (rowBytes * height > int.MaxValue)
                throw new ImageDecodeException("TIFF image is too large.");
            planeRowBytes[plane] = (int)rowBytes;
            planes[plane] = new byte[rowBytes * height];
        }
    }

    // Some streaming TIFFs omit the byte counts; derive them from the offsets.
    private long[] InferByteCounts()
    {
        // Each chunk is taken to end at the nearest larger offset, or at the end of the file:
        // offsets 100 and 500 in an 800-byte file give counts 400 and 300.
        long[] counts = new long[chunkOffsets.Length];
        for (int i = 0; i < counts.Length; i++)
        {
            long end = file.Data.Length;
            foreach (long off in chunkOffsets)
                if (off > chunkOffsets[i] && off < end)
                    end = off;
            // An offset past the end of the file gets a count of 0 instead of a negative one.
            counts[i] = Math.Max(end - chunkOffsets[i], 0);
        }
        return counts;
    }

    private void DecodeChunks()
    {
        // Compression 6 first tries the single-image form; without JpegInterchangeFormat it falls
        // through to per-chunk JPEG decoding.
        if (compression == 6 && DecodeOldJpegImage())
            return; // old-style JPEG: one image, not one chunk per tile

        int chunksPerPlane = chunksAcross * chunksDown;
        for (int plane = 0; plane < planes.Length; plane++)
        {
            for (int c = 0; c < chunksPerPlane; c++)
            {
                int index = plane * chunksPerPlane + c;
                // Decoding stops at the first chunk that has no offset or count entry, and
                // whatever is undecoded stays zero.
                if (index >= chunkOffsets.Length || index >= chunkByteCounts.Length)
                    return;
                long offset = chunkOffsets[index];
                long length = chunkByteCounts[index];
                // An offset of zero or one outside the file skips that chunk and leaves its area
                // zero.
                if (offset <= 0 || offset >= file.Data.Length)
                    continue;
                length = Math.Min(length, file.Data.Length - offset);
                var input = ((ReadOnlySpan<byte>)file.Data).Slice((int)offset, (int)length);
                // Chunk c sits at column c % chunksAcross and row c / chunksAcross: with 4 across,
                // chunk 6 starts at x = 2 * chunkWidth and y = chunkHeight.
                DecodeChunk(input, plane, c % chunksAcross * chunkWidth, c / chunksAcross * chunkHeight);
            }
        }
    }

    private void DecodeChunk(ReadOnlySpan<byte> input, int plane, int x0, int y0)
    {
        // Tiles are encoded at full size even at the image edge, while the last strip holds only
        // the rows that remain; a height of 100 with 32 rows per strip gives 4 rows in the strip
        // at y0 = 96.
        int encWidth = chunkWidth;
        int encRows = tiled ? chunkHeight : Math.Min(chunkHeight, height - y0);
        int bits = planeBits[plane];
        int rowBytes = (int)(((long)encWidth * bits + 7) / 8);

        bool subsampled = subH > 1 || subV > 1;
        int unitsAcross = (encWidth + subH - 1) / subH;
        int unitsDown = (encRows + subV - 1) / subV;
        // Subsampled data is stored in units of subH * subV luma bytes plus one Cb and one Cr
        // byte; a 16 x 8 chunk with 2 x 2 subsampling needs 8 * 4 units of 6 bytes, 192 bytes.
        long expected = subsampled
            ? (long)unitsAcross * unitsDown * (subH * subV + 2)
            : (long)rowBytes * encRows;
        if (expected > int.MaxValue)
            throw new ImageDecodeException("TIFF chunk is too large.");
        byte[] raw;

        switch (compression)
        {
            case 2 or 3 or 4:
                raw = DecodeCcitt(input, encWidth, encRows, rowBytes);
                break;
            case 6 or 7:
                // Compression 7 passes the JpegTables tag to the decoder together with each
                // chunk's stream.
                byte[]? tables = compression == 7 ? dir.GetBytes(TiffTags.JpegTables) : null;
                CodecImage image = JpegDecoder.Decode(JpegDecoder.WithTables(tables, input), keepYcc: false);
                raw = CodecToRaw(image, plane, encWidth, encRows, rowBytes);
                break;
            case 34712: // JPEG 2000
            case 33003 or 33005: // Aperio JPEG 2000
                raw = CodecToRaw(Jpeg2000Decoder.Decode(input.ToArray()), plane, encWidth, encRows, rowBytes);
                break;
            default:
                // The decompressors write into a buffer of exactly the expected size, so output
                // they do not fill stays zero.
                raw = new byte[expected];
                ReadOnlySpan<byte> data = input;
                // Bits are reversed on a copy so the file buffer stays unchanged for the other
                // chunks.
                if (lsbFirst)
                {
                    byte[] reversed = input.ToArray();
                    TiffCompression.ReverseBits(reversed);
                    data = reversed;
                }
                switch (compression)
                {
                    case 1:
                        // Uncompressed input shorter than the buffer leaves the remaining bytes
                        // zero.
                        data[..Math.Min(data.Length, raw.Length)].CopyTo(raw);
                        break;
                    case 5:
                        TiffCompression.DecompressLzw(data, raw);
                        break;
                    case 32773:
                        TiffCompression.DecompressPackBits(data, raw);
                        break;
                    case 8 or 32946:
                        TiffCompression.DecompressDeflate(data.ToArray(), raw);
                        break;
                    default:
                        throw new ImageDecodeException("Unsupported TIFF compression: " + compression);
                }
                // In planar data each plane holds one sample, so the predictor runs over a single
                // channel.
                int predChannels = planar == 2 ? 1 : samplesPerPixel;
                // Subsampled data is not laid out in pixel rows, so the whole buffer is passed as
                // one row.
                if (predictor == 2)
                    TiffCompression.UndoHorizontalPredictor(
                        raw, subsampled ? 1 : encRows, subsampled ? raw.Length : rowBytes,
                        predChannels, bitsPerSample[plane], file.BigEndian);
                else if (predictor == 3)
                    TiffCompression.UndoFloatPredictor(
                        raw, encRows, rowBytes, predChannels, bitsPerSample[plane], encWidth, file.BigEndian);
                // Units are expanded to three bytes per pixel at full resolution, which matches
                // the 8-bit chunky layout PlaceChunk expects.
                if (subsampled)
                    raw = ExpandYCbCrUnits(raw, encWidth, encRows, unitsAcross);
                break;
        }

        // Rows below the image are dropped here; columns right of the image are clipped in
        // PlaceChunk.
        PlaceChunk(raw, plane, x0, y0, encWidth, Math.Min(encRows, height - y0), rowBytes);
    }

    /// <summary>
    /// Expects one byte per pixel from the CCITT decoder and packs it into 1-bit rows, most
    /// significant bit first; bit 0 of Group3Options selects two-dimensional coding.
    /// </summary>
    private byte[] DecodeCcitt(ReadOnlySpan<byte> input, int encWidth, int encRows, int rowBytes)
    {
        if (samplesPerPixel != 1 || bitsPerSample[0] != 1)
            throw new ImageDecodeException("CCITT-compressed TIFF images must be bilevel.");
        byte[] bytes = input.ToArray();
        byte[] modes = compression switch
        {
            2 => CcittDecoder.DecodeModifiedHuffman(bytes, 0, bytes.Length, encWidth, encRows, lsbFirst),
            3 => CcittDecoder.DecodeG3(bytes, 0, bytes.Length, encWidth, encRows, lsbFirst,
                (dir.GetLong(TiffTags.Group3Options, 0) & 1L) != 0),
            _ => CcittDecoder.DecodeG4(bytes, 0, bytes.Length, encWidth, encRows, lsbFirst),
        };

        var raw = new byte[rowBytes * encRows];
        // PhotometricInterpretation 0 (white is zero) means 1-bits are black.
        for (int y = 0; y < encRows; y++)
            for (int x = 0; x < encWidth; x++)
                if (modes[y * encWidth + x] != 0)
                    raw[y * rowBytes + (x >> 3)] |= (byte)(0x80 >> (x & 7));
        return raw;
    }

    /// <summary>
    /// Packs a JPEG-decoded chunk into the TIFF bit buffer at the plane's
    /// (possibly subsampled) resolution, using the TIFF sample widths.
    /// </summary>
    private byte[] CodecToRaw(CodecImage image, int plane, int encWidth, int encRows, int rowBytes)
    {
        int codecChannels = planar == 2 ? 1 : samplesPerPixel;
        // The decoded component count must match the samples this chunk carries, all of them for
        // chunky data or one for a plane.
        if (image.Components != codecChannels)
            throw new ImageDecodeException("TIFF compressed chunk has the wrong number of samples.");
        int[] samples = image.Samples;

        // YCbCr data the codec left unconverted is converted to RGB here.
        if (photometric == 6 && codecChannels == 3 && !image.ColorConverted)
        {
            // The maximum value comes from the codec precision, 255 for 8-bit JPEG.
            JpegDecoder.YccToRgb(samples, (1 << image.Precision) - 1, 3);
            image.ColorConverted = true;
        }
        // This is OR-ed across chunks, so one converted chunk makes the whole page RGB.
        codecConvertedColor |= image.ColorConverted;

        var raw = new byte[rowBytes * encRows];
        // Copies only where the decoded image and the chunk overlap; the rest of the buffer stays
        // zero.
        int rows = Math.Min(encRows, image.Height);
        int cols = Math.Min(encWidth, image.Width);
        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < cols; x++)
            {
                for (int c = 0; c < codecChannels; c++)
                {
                    int sample = planar == 2 ? plane : c;
                    // Samples are repacked at their TIFF widths: for 8-bit chunky RGB, pixel 2
                    // sample 1 goes to bit 2 * 24 + 8 = 56 of the row.
                    PutBits(raw, y * rowBytes, (long)x * planeBits[plane] + sampleOffset[sample],
                        bitsPerSample[sample], (ulong)samples[(y * image.Width + x) * codecChannels + c]);
                }
            }
        }
        return raw;
    }

    /// <summary>
    /// Old-style JPEG TIFF: a single JPEG image stored through the TIFF JPEG
    /// fields. Returns false unless the page carries such an image.
    /// </summary>
    private bool DecodeOldJpegImage()
    {
        // A missing or out-of-file offset returns false, so the caller decodes per chunk instead.
        long offset = dir.GetLong(TiffTags.JpegInterchangeFormat, 0);
        if (offset <= 0 || offset >= file.Data.Length)
            return false;
        long length = dir.GetLong(TiffTags.JpegInterchangeFormatLength, file.Data.Length - offset);
        // A missing or non-positive length means the rest of the file, and any length is clipped
        // to the end of the file.
        length = Math.Min(length <= 0 ? file.Data.Length - offset : length, file.Data.Length - offset);

        CodecImage image = JpegDecoder.Decode(
            ((ReadOnlySpan<byte>)file.Data).Slice((int)offset, (int)length).ToArray(), keepYcc: false);
        // The layout check follows the decode, so a planar page still has its JPEG stream decoded
        // before it is rejected.
        if (planar != 1)
            throw new ImageDecodeException("Unsupported layout of old-style JPEG TIFF data.");
        int rowBytes = planeRowBytes[0];
        // The whole image is decoded in one piece into plane 0 at the origin.
        byte[] raw = CodecToRaw(image, 0, width, height, rowBytes);
        PlaceChunk(raw, 0, 0, 0, width, height, rowBytes);
        return true;
    }

    private byte[] ExpandYCbCrUnits(byte[] units, int encWidth, int encRows, int unitsAcross)
    {
        var samples = new byte[encWidth * encRows * 3];
        // A unit holds its luma bytes in row-major order followed by Cb and Cr; for 2 x 2 that is
        // Y00 Y01 Y10 Y11 Cb Cr.
        int unitSize = subH * subV + 2;
        int offset = 0;
        for (int gy = 0; gy < encRows; gy += subV)
        {
            for (int ux = 0; ux < unitsAcross * subH; ux += subH)
            {
                // Truncated input ends the expansion, and pixels not yet reached stay zero.
                if (offset + unitSize > units.Length)
                    return samples;
                byte cb = units[offset + subH * subV];
                byte cr = units[offset + subH * subV + 1];
                for (int j = 0; j < subV; j++)
                    for (int i = 0; i < subH; i++)
                    {
                        int x = ux + i;
                        int y = gy + j;
                        // Unit pixels that fall past the chunk's right or bottom edge are padding
                        // and are skipped.
                        if (x >= encWidth || y >= encRows)
                            continue;
                        int dst = (y * encWidth + x) * 3;
                        samples[dst] = units[offset + j * subH + i];
                        samples[dst + 1] = cb;
                        samples[dst + 2] = cr;
                    }
                offset += unitSize;
            }
        }
        return samples;
    }

    private void PlaceChunk(byte[] raw, int plane, int x0, int y0, int encWidth, int rows, int rowBytes)
    {
        byte[] dst = planes[plane];
        int dstRowBytes = planeRowBytes[plane];
        int bits = planeBits[plane];
        // Copy whole bytes when the chunk starts on a byte boundary - the
        // common case, and hot enough to be worth a fast path.
        long startBit = (long)x0 * bits;
        // Columns past the right edge of the image are clipped away.
        int copyCols = Math.Min(encWidth, width - x0);
        for (int row = 0; row < rows; row++)
        {
            int srcRow = row * rowBytes;
            int dstRow = (y0 + row) * dstRowBytes;
            // A buffer too short for the next row ends the copy, so the remaining rows stay zero.
            if (srcRow + rowBytes > raw.Length)
                break;
            if (startBit % 8 == 0)
            {
                int byteStart = (int)(startBit / 8);
                // The copy ends at the byte holding the last clipped pixel: a 64-wide 8-bit tile
                // at x0 = 64 in a 100-wide image copies 36 bytes starting at byte 64.
                int byteCount = Math.Min(rowBytes, (int)(((long)(x0 + copyCols) * bits + 7) / 8) - byteStart);
                Array.Copy(raw, srcRow, dst, dstRow + byteStart, byteCount);
            }
            else
            {
                // An unaligned start copies bit by bit, which also keeps neighbouring bits in the
                // shared destination bytes intact.
                for (long bit = 0; bit < (long)copyCols * bits; bit++)
                    PutBits(dst, dstRow, startBit + bit, 1,
                        (uint)(raw[srcRow + (int)(bit >> 3)] >> (7 - (int)(bit & 7))) & 1U);
            }
        }
    }

    // Writes a single sample of `count` bits at a bit position within a packed,
    // MSB-first buffer.
    private static void PutBits(byte[] buf, int rowStart, long bitPos, int count, ulong value)
    {
        // Byte-aligned whole-byte samples are written with the same false order flag GetSample
        // uses for repacked samples, so the two agree.
        if (bitPos % 8 == 0 && count % 8 == 0)
        {
            TiffCompression.WriteSample(buf, rowStart + (int)(bitPos >> 3), count / 8, false, value);
            return;
        }
        // Writes most significant bit first and clears 0-bits as well as setting 1-bits, so
        // earlier contents are overwritten.
        for (int b = count - 1; b >= 0; b--, bitPos++)
        {
            int i = rowStart + (int)(bitPos >> 3);
            int mask = 0x80 >> (int)(bitPos & 7);
            if ((value >> b & 1) == 1)
                buf[i] |= (byte)mask;
            else
                buf[i] &= (byte)~mask;
        }
    }

    // Reads the raw (unscaled) bits of sample `s` at pixel (x, y).
    private ulong GetSample(int x, int y, int s)
    {
        int plane = samplePlane[s];
        byte[] p = planes[plane];
        int rowStart = y * planeRowBytes[plane];
        long bitPos = (long)x * planeBits[plane] + sampleOffset[s];
        int bits = bitsPerSample[s];
        if (bitPos % 8 == 0 && bits % 8 == 0)
        {
            int i = rowStart + (int)(bitPos >> 3);
            // 8-bit samples are read directly; wider ones use the file byte order, except for
            // codec-repacked samples, which PutBits wrote with the fixed order.
            return bits == 8 ? p[i] : TiffCompression.ReadSample(p, i, bits / 8, file.BigEndian && !SamplesRepacked);
        }
        ulong value = 0;
        for (int b = 0; b < bits; b++, bitPos++)
            value = (value << 1) | (uint)(p[rowStart + (int)(bitPos >> 3)] >> (7 - (int)(bitPos & 7))) & 1UL;
        return value;
    }

    // Codec-decoded chunks are repacked with no file byte order applied.
    private bool SamplesRepacked => compression is 7 or 6 or 34712 or 33003 or 33005;

    /// <summary>Converts an unscaled sample value to [0, 1] per the sample format.</summary>
    private double ToUnit(ulong raw, int s)
    {
        int bits = bitsPerSample[s];
        switch (sampleFormat)
        {
            case 2: // signed
                // Adding half turns two's complement into offset binary, masked to the sample
                // width: for 8 bits, -128 maps to 0 and 127 to 1.0.
                ulong half = 1UL << (bits - 1);
                return (double)((raw + half) & ((half << 1) - 1)) / ((half << 1) - 1);
            case 3: // floating point
            {
                // Floats are returned as stored, not clamped, and BuildMapping rescales them when
                // they leave [0, 1].
                return bits switch
                {
                    16 => (double)BitConverter.UInt16BitsToHalf((ushort)raw),
                    24 => Float24ToDouble((uint)raw),
                    32 => BitConverter.UInt32BitsToSingle((uint)raw),
                    _ => BitConverter.UInt64BitsToDouble(raw),
                };
            }
            default:
                // Unsigned values are divided by the largest code: 15 at 4 bits gives 1.0.
                return (double)raw / ((1L << bits) - 1);
        }
    }

    // 24-bit TIFF floating point: 1 sign bit, 7 exponent bits and a 16-bit
    // significand with an implicit leading 1.
    private static double Float24ToDouble(uint v)
    {
        // The exponent bias is 63: 0x3F0000 has exponent 63 and significand 0, giving 1.0.
        int exp = (int)(v >>> 16) & 0x7F;
        uint significand = v & 0xFFFF;
        double sign = (v & 0x800000) != 0 ? -1 : 1;
        // Exponent 0 is a subnormal, with no implicit leading 1.
        if (exp == 0)
            return sign * significand / 65536.0 * Math.Pow(2, -62);
        if (exp == 0x7F)
            return significand == 0 ? sign * double.PositiveInfinity : double.NaN;
        return sign * (1.0 + significand / 65536.0) * Math.Pow(2, exp - 63);
    }

    // ----- Colour mapping ----------------------------------------------------

    private ImageData ToBgra()
    {
        // After codec conversion the samples are already RGB, so the original YCbCr value must not
        // be applied again.
        if (codecConvertedColor)
            photometric = 2; // JPEG already delivered RGB

        long[]? extraTypes = dir.GetLongs(TiffTags.ExtraSamples);
        int extra = extraTypes?.Length ?? 0;

        // Photometric interpretation fixes how many samples are colour samples;
        // anything beyond that is extra samples (usually alpha).
        int color = Math.Max(samplesPerPixel - extra, 1);
        int colorNeeded = photometric switch
        {
            0 or 1 or 3 or 4 => 1,
            2 or 6 or 8 or 9 => 3,
            5 => color, // separations may have any number of inks
            _ => 1,
        };
        // Without an ExtraSamples tag the colour count comes from the photometric value, so an
        // untagged 4-sample RGB page gets 3 colour samples and one extra.
        if (extraTypes is null)
            color = Math.Min(colorNeeded, samplesPerPixel);
        if (color < colorNeeded)
            throw new ImageDecodeException("TIFF image has too few samples for its color space.");

        int alpha = -1;
        bool assocAlpha = false;
        // Type 1 is associated and type 2 unassociated alpha; an untyped extra counts as alpha
        // only above 3 samples, so an untagged RGBA page gets alpha and untagged gray plus one
        // extra does not.
        if (samplesPerPixel > color)
        {
            int type = extraTypes is { Length: > 0 } ? (int)extraTypes[0] : 0;
            if (type == 1 || type == 2 || samplesPerPixel > 3)
            {
                alpha = color; // first extra sample
                assocAlpha = type != 2;
            }
        }

        // The mapping is built first because the alpha test compares values after its float
        // rescaling.
        var map = BuildMapping(color);

        // Colour is divided by alpha only for grayscale, RGB and separated data,
        // and only when the samples do not show the alpha to be unassociated.
        bool couldContainOvershoot = photometric is 0 or 1 or 2 or 5;
        // Because && short-circuits, the full-image scan runs only when associated alpha is
        // possible.
        assocAlpha = assocAlpha & couldContainOvershoot && !HasUnassociatedAlpha(map, color, alpha);

        var pixels = new byte[width * height * 4];
        double[] unit = new double[4];
        int o = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Alpha is clamped, since float alpha may lie outside [0, 1].
                double a = alpha >= 0 ? Math.Clamp(ToUnit(GetSample(x, y, alpha), alpha), 0, 1) : 1;
                if (photometric == 3)
                {
                    // The palette holds 0xRRGGBB values, and they are stored in the output as B,
                    // G, R, A bytes.
                    int rgb = map.Palette(GetSample(x, y, 0));
                    pixels[o] = (byte)rgb;
                    pixels[o + 1] = (byte)(rgb >> 8);
                    pixels[o + 2] = (byte)(rgb >> 16);
                    pixels[o + 3] = (byte)Math.Round(a * 255);
                }
                else
                {
                    // At most four colour samples are mapped; any further inks are ignored.
                    for (int c = 0; c < Math.Min(color, 4); c++)
                    {
                        unit[c] = map.Unit(GetSample(x, y, c), c);
                        if (assocAlpha)
                            unit[c] = a > 0 ? Math.Min(unit[c] / a, 1) : 0;
                    }
                    int rgb = map.ToRgb(unit, color, x, y);
                    pixels[o] = (byte)rgb;
                    pixels[o + 1] = (byte)(rgb >> 8);
                    pixels[o + 2] = (byte)(rgb >> 16);
                    pixels[o + 3] = (byte)Math.Round(a * 255);
                }
                o += 4;
            }
        }
        return new ImageData(width, height, pixels);
    }

    /// <summary>
    /// Tests whether more than 1% of the pixels have a colour sample exceeding
    /// their alpha value - i.e. whether the data is unassociated alpha.
    /// </summary>
    private bool HasUnassociatedAlpha(ColorMapping mapping, int colorCount, int alpha)
    {
        // The budget is 1% of the pixels and each pixel counts at most once: 1000 x 1000 allows
        // 10000 overshooting pixels before returning true, and below 100 pixels the first one
        // returns true.
        long budget = (long)width * height / 100, tested = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double a = ToUnit(GetSample(x, y, alpha), alpha);
                for (int c = 0; c < colorCount; c++)
                {
                    // The 0.02 tolerance keeps rounding in premultiplied data from counting as
                    // overshoot.
                    if (mapping.Unit(GetSample(x, y, c), c) <= a + 0.02)
                        continue;
                    if (++tested > budget)
                        return true;
                    break;
                }
            }
        }
        return false;
    }

    /// <summary>Builds a mapping from raw sample values to [0, 1].</summary>
    private ColorMapping BuildMapping(int colorCount)
    {
        var mapping = new ColorMapping(this);
        if (sampleFormat == 3)
        {
            // Floating-point data is rarely normalised; rescale samples that
            // reach outside [0, 1] so they fit the 8-bit output.
            double min = double.MaxValue, max = double.MinValue;
            // Non-finite values are skipped; the scan covers every colour sample of every pixel.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    for (int c = 0; c < colorCount; c++)
                    {
                        double v = ToUnit(GetSample(x, y, c), c);
                        if (!double.IsFinite(v)) continue;
                        min = Math.Min(min, v);
                        max = Math.Max(max, v);
                    }
            if (min < 0 || max > 1)
            {
                mapping.FloatMin = min;
                // Maps [min, max] onto [0, 1]: a range of -1 to 3 gives a scale of 0.25, so 1
                // becomes 0.5; a constant image keeps a scale of 1.
                mapping.FloatScale = max > min ? 1 / (max - min) : 1;
            }
        }
        return mapping;
    }

    /// <summary>
    /// Colour mapping state for a page: its palette, reference black/white and
    /// luminance coefficients.
    /// </summary>
    private sealed class ColorMapping
    {
        /// <summary>
        /// The defaults of 0 and 1 make Unit return ToUnit's value unchanged.
        /// </summary>
        public double FloatMin, FloatScale = 1;
        private readonly TiffPage page;
        private readonly int[]? palette;
        private readonly double[] refBlackWhite;
        private readonly double lumaRed, lumaGreen, lumaBlue;

        public ColorMapping(TiffPage page)
        {
            this.page = page;
            if (page.photometric == 3)
                palette = BuildPalette(page);

            // At 32 bits or more the default range falls back to 255; for 8 bits the defaults are
            // 0, 255, 128, 255, 128, 255.
            int max = page.bitsPerSample[0] >= 32 ? byte.MaxValue : (1 << page.bitsPerSample[0]) - 1;
            double[]? rbw = page.dir.GetDoubles(TiffTags.ReferenceBlackWhite);
            refBlackWhite = rbw is { Length: >= 6 } ? rbw : [0, max, (max + 1) / 2, max, (max + 1) / 2, max];

            // Luminance coefficients from the TIFF YCbCr spec.
            double[]? coefficients = page.dir.GetDoubles(TiffTags.YCbCrCoefficients);
            lumaRed = coefficients is { Length: >= 3 } ? coefficients[0] : 0.299;
            lumaGreen = coefficients is { Length: >= 3 } ? coefficients[1] : 0.587;
            lumaBlue = coefficients is { Length: >= 3 } ? coefficients[2] : 0.114;
        }

        private static int[] BuildPalette(TiffPage page)
        {
            // The map holds all reds, then all greens, then all blues, with 2^bits entries each,
            // capped at 2^16: 8 bits needs 768 values.
            int entries = 1 << Math.Min(page.bitsPerSample[0], 16);
            long[]? cm = page.dir.GetLongs(TiffTags.ColorMap);
            if (cm is null || cm.Length < 3 * entries)
                throw new ImageDecodeException("TIFF palette image has an invalid color map.");
            // The standard says the map is full 16-bit, but some writers use
            // 8-bit values; tell the two apart by the data itself.
            int shift = Array.TrueForAll(cm, v => v < 256) ? 0 : 8;
            var palette = new int[entries];
            for (int i = 0; i < entries; i++)
                palette[i] = (int)((cm[i] >> shift & 0xFF) << 16 | (cm[entries + i] >> shift & 0xFF) << 8
                    | cm[2 * entries + i] >> shift & 0xFF);
            return palette;
        }

        public int Palette(ulong index)
            => index < (ulong)palette!.Length ? palette[index] : 0;

        public double Unit(ulong raw, int sample)
        {
            double v = page.ToUnit(raw, sample);
            return page.sampleFormat == 3 ? (v - FloatMin) * FloatScale : v;
        }

        /// <summary>Maps <paramref name="colorCount"/> unit values to a 0xRRGGBB pixel.</summary>
        public int ToRgb(double[] c, int colorCount, int x, int y)
        {
            switch (page.photometric)
            {
                case 0: // WhiteIsZero
                case 4: // transparency mask: bilevel, 1 is transparent
                    return Gray(1 - c[0]);
                case 1: // BlackIsZero
                    return Gray(c[0]);
                case 2: // RGB
                    return Pack(c[0], c[1], c[2]);
                case 5: // Separated (CMYK ink)
                    // With fewer than three inks the first ink is drawn as gray.
                    if (colorCount < 3)
                        return Gray(1 - c[0]);
                    double k = colorCount >= 4 ? c[3] : 0;
                    // Each ink is removed from white and darkened by black: cyan 0 with black 0.5
                    // gives red 0.5.
                    return Pack((1 - c[0]) * (1 - k), (1 - c[1]) * (1 - k), (1 - c[2]) * (1 - k));
                case 6: // YCbCr
                    // YCbCr and Lab re-read the raw samples rather than the unit values, because
                    // ReferenceBlackWhite and the Lab offsets apply to raw codes.
                    return YCbCrToRgb(x, y);
                case 8: // CIE L*a*b*
                case 9: // ICC L*a*b*
                    return LabToRgb(x, y);
                default:
                    throw new ImageDecodeException("Unsupported TIFF photometric interpretation: " + page.photometric);
            }
        }

        private int YCbCrToRgb(int x, int y)
        {
            double maxVal = (1L << page.bitsPerSample[0]) - 1;
            double chromaRange = (1L << page.bitsPerSample[0] - 1) - 1; // 127 for 8 bits
            // With the 8-bit defaults, a Y code of 255 stays 255 and a Cb code of 128 becomes 0.
            double yv = (page.GetSample(x, y, 0) - refBlackWhite[0]) * maxVal / (refBlackWhite[1] - refBlackWhite[0]);
            double cb = (page.GetSample(x, y, 1) - refBlackWhite[2]) * chromaRange / (refBlackWhite[3] - refBlackWhite[2]);
            double cr = (page.GetSample(x, y, 2) - refBlackWhite[4]) * chromaRange / (refBlackWhite[5] - refBlackWhite[4]);
            // Red comes from Cr and blue from Cb, each scaled by 2 - 2 * its luma weight and added
            // to Y; green then follows from the luma equation.
            cr *= 2 - 2 * lumaRed;
            cr += yv;
            cb *= 2 - 2 * lumaBlue;
            cb += yv;
            double g = (yv - lumaBlue * cb - lumaRed * cr) / lumaGreen;
            return Pack(cr / maxVal, g / maxVal, cb / maxVal);
        }

        private int LabToRgb(int x, int y)
        {
            int bits = page.bitsPerSample[0];
            double max = (1L << bits) - 1;
            // L* is scaled from the code range to 0..100.
            double l = page.GetSample(x, y, 0) * 100 / max;
            double a = page.GetSample(x, y, 1), b = page.GetSample(x, y, 2);
            double bias = 1L << (bits - 1);
            if (page.photometric == 8) // CIE L*a*b*: signed 8/16-bit
            {
                // CIE a* and b* are two's complement: 8-bit 0xFF becomes -1.
                a = a >= bias ? a - 2 * bias : a;
                b = b >= bias ? b - 2 * bias : b;
            }
            else
            {
                // ICC values carry an offset of half the range, so 128 at 8 bits means 0.
                a -= bias; b -= bias; // ICC L*a*b*: unsigned with an offset
            }
            // a* and b* are scaled to about -128..128 whatever the bit depth.
            a = a * 128 / bias;
            b = b * 128 / bias;
            return ColorConversion.LabToRgb(l, a, b);
        }

        private static int Gray(double v)
        {
            int g = ToByte(v);
            return g << 16 | g << 8 | g;
        }

        private static int Pack(double r, double g, double b)
            => ToByte(r) << 16 | ToByte(g) << 8 | ToByte(b);

        private static int ToByte(double v)
            => v > 0 ? v >= 1 ? 255 : (int)(v * 255 + 0.5) : 0;
    }

    /// <summary>Applies the TIFF Orientation tag.</summary>
    private static ImageData Reorient(ImageData image, int orientation)
    {
        // Orientation 1 and values outside 1..8 return the image unchanged.
        if (orientation <= 1 || orientation > 8)
            return image;
        int w = image.Width, h = image.Height;
        // Orientations 5 to 8 transpose the image, so width and height swap.
        bool swap = orientation >= 5;
        int nw = swap ? h : w, nh = swap ? w : h;
        byte[] src = image.Data;
        var dst = new byte[src.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Gives each source pixel's target position: with orientation 6 and w = 4, h = 2,
                // pixel (0, 0) moves to (1, 0), a clockwise quarter turn.
                var (nx, ny) = orientation switch
                {
                    2 => (w - 1 - x, y),
                    3 => (w - 1 - x, h - 1 - y),
                    4 => (x, h - 1 - y),
                    5 => (y, x),
                    6 => (h - 1 - y, x),
                    7 => (h - 1 - y, w - 1 - x),
                    _ => (y, w - 1 - x),
                };
                Buffer.BlockCopy(src, (y * w + x) * 4, dst, (ny * nw + nx) * 4, 4);
            }
        return new ImageData(nw, nh, dst);
    }
}
