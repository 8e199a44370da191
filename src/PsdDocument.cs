using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TalnoBex.ImageFormats {
  // The on-disk structure of a Photoshop document, as much of it as this decoder uses. A PSD file is:
  //   header | color mode data | image resources | layer and mask information | merged image data
  // The layer and mask information is a list of layer records, followed by a pixel data section holding each
  // layer's channels in the same order.  Every field is big-endian, and most lengths are 32-bit, or 64-bit in
  // PSB files (version 2).  Little of this decoder trusts the file's lengths, and blocks it has no use for
  // are skipped without being loaded.
  internal sealed class PsdDocument {
    public int Version;
    public int Width, Height;
    public int ChannelCount;
    public int Depth;
    public int ColorMode;
    public bool IsPsb => Version == 2;

    // The number of color planes of the color mode; the merged image data may hold further planes after them.
    public int ColorChannels {
      get {
        switch (ColorMode) {
        case 3: case 9: return 3; // RGB, Lab
        case 4: return 4;         // CMYK
        case 7: return ChannelCount; // Multichannel
        default: return 1;
        }
      }
    }
    // The planes shown for display.
    public int DisplayChannels =>
      ColorMode is 2 or 3 or 4 or 9 ? 3 : 1; // Indexed, RGB, CMYK, Lab show as RGB; everything else as gray

    public byte[] Palette = new byte[768];
    public int TransparencyIndex = -1;
    public bool? HasRealMergedData; // image resource 1057

    public List<PsdLayer> Layers = new List<PsdLayer>();
    public long MergedOffset = -1;

    // --- Reading -------------------------------------------------------------------------------------------

    private readonly Stream stream;
    private readonly long fileEnd;
    private readonly byte[] scratch = new byte[8];

    private PsdDocument(Stream stream) {
      this.stream = stream;
      this.fileEnd = stream.Length;
    }

    // Throws ImageDecodeException if the file is not a usable PSD file at all.
    public static PsdDocument Read(Stream stream) {
      PsdDocument psd = new PsdDocument(stream);
      try {
        psd.ReadStructure();
      } catch (EndOfStreamException) {
        throw new ImageDecodeException("This Photoshop file is truncated.");
      } catch (InvalidDataException e) {
        throw new ImageDecodeException("This Photoshop file appears to be damaged: " + e.Message);
      }
      return psd;
    }

    private void ReadStructure() {
      byte[] signature = ReadBytes(4);
      if (signature[0] != '8' || signature[1] != 'B' || signature[2] != 'P' || signature[3] != 'S')
        throw new ImageDecodeException("This does not appear to be a valid Photoshop file.");
      Version = ReadU16();
      if (Version != 1 && Version != 2)
        throw new ImageDecodeException("Unsupported Photoshop file version " + Version + ".");
      Skip(6); // reserved
      ChannelCount = ReadU16();
      long height = ReadU32();
      long width = ReadU32();
      Depth = ReadU16();
      ColorMode = ReadU16();
      // Both dimensions are held as longs, so the product cannot overflow. It is capped at
      // 0x10000000 pixels: 16384 x 16384 passes and 16385 x 16384 fails. Every later Width *
      // Height, and the 32-bit plane size of four times that, therefore fits in an int.
      if (width < 1 || height < 1 || width > 0x10000000 || height > 0x10000000 || width * height > 0x10000000)
        throw new ImageDecodeException("This Photoshop file appears to have invalid dimensions.");
      Width = (int) width;
      Height = (int) height;

      if (Depth != 1 && Depth != 8 && Depth != 16 && Depth != 32)
        throw new ImageDecodeException("Unsupported Photoshop bit depth " + Depth + ".");
      // For Multichannel, ColorChannels equals ChannelCount, so the second test only applies to
      // the other modes. An RGB file with two channels fails it.
      if (ChannelCount < 1 || ChannelCount < ColorChannels)
        throw new ImageDecodeException("This Photoshop file appears to have an invalid channel count.");

      // Color mode data: the palette for Indexed images, which is stored as its 768 bytes regardless of
      // ChannelCount.
      long colorModeLength = ReadU32();
      long afterColorMode = Position;
      // At most 768 bytes are kept. A shorter block leaves the rest of the palette zero, and a
      // longer one, such as duotone data, is passed over by the Seek below.
      byte[] palette = ReadBytes(Math.Min(colorModeLength, Palette.Length));
      Array.Copy(palette, Palette, palette.Length);
      // Seek clamps to the end of the file, so a huge length makes the next length read throw
      // EndOfStreamException, which is reported as truncation.
      Seek(afterColorMode + colorModeLength);

      // Image resources: only the ones that determine the appearance.
      long resourcesLength = ReadU32();
      long resourcesStart = Position;
      ReadResources(resourcesStart, Math.Min(resourcesStart + resourcesLength, fileEnd));
      Seek(resourcesStart + resourcesLength);

      // Layer and mask information.
      long layerBlockLength = ReadLength();
      long layerDataStart = Position;
      // A truncated length field would make the layers section (and the merged image data behind it) run past
      // the end of the file - read no further than really is there.
      bool layersComplete = layerBlockLength <= fileEnd - layerDataStart;
      if (layerBlockLength > 0) {
        try {
          ReadLayerAndMaskInfo(layerDataStart,
                               layersComplete ? layerDataStart + layerBlockLength : fileEnd);
        } catch (Exception e) when (e is EndOfStreamException or InvalidDataException) {
          // The layer and mask section can be damaged; what matters is what follows it, the merged image.
          Util.log("PSD: layer information is damaged (" + e.Message + "); layers ignored.");
          Layers = new List<PsdLayer>();
        }
      }

      // The merged image data came after the layer section, however many layers were read.
      if (layersComplete && layerDataStart + layerBlockLength + 2 <= fileEnd) {
        MergedOffset = layerDataStart + layerBlockLength;
      } else {
        Util.log("PSD: file is truncated before the merged image data.");
      }
    }

    private void ReadResources(long pos, long end) {
      // An image resource block is a signature, an id, a Pascal name (padded to an even length, counting the
      // length byte), and a length; a later duplicate of an id already seen is ignored.
      HashSet<int> seen = new HashSet<int>();
      while (pos + 12 <= end) {
        Seek(pos);
        byte[] signature = ReadBytes(4);
        int id = ReadU16();
        int nameLength = ReadU8();
        // The name plus its length byte is padded to an even size: a length of 0 skips 1 byte, and
        // a length of 3 skips 3.
        Skip(nameLength + (nameLength + 1) % 2);
        long length = ReadU32();
        long data = Position;
        // Seek stops at the file end, so data can only pass end when the block header ran past the
        // section.
        if (data > end) break;
        long available = Math.Min(length, end - data);

        bool psdResource = signature[0] == '8' && signature[1] == 'B' && signature[2] == 'I' && signature[3] == 'M';
        if (psdResource && seen.Add(id)) {
          if (id == 1047 && available >= 2) { // transparency index
            TransparencyIndex = ReadU16();
          } else if (id == 1057 && available >= 5) { // version info: version, then the "has real merged data" flag
            Skip(4); // version
            HasRealMergedData = ReadU8() != 0;
          }
        }
        // The padding follows the declared length, while the step over the data is limited to what
        // the section holds. Each pass moves pos forward by at least 12 bytes.
        pos = data + available + (length % 2);
      }
    }

    private void ReadLayerAndMaskInfo(long start, long end) {
      Seek(start);
      long layerInfoLength = ReadLength();
      long layerInfoStart = Position;
      if (layerInfoLength > fileEnd) throw new InvalidDataException("Layer info length is out of range.");
      if (layerInfoLength > 0) ReadLayerInfo(layerInfoStart, layerInfoStart + layerInfoLength);

      // The global layer mask info follows the layer info, then the global blocks; the layer info may instead
      // be carried by an additional-layer-info block (Lr16/Lr32/Layr) here.
      long position = layerInfoStart + layerInfoLength;
      if (position + 4 <= end) {
        Seek(position);
        // This steps over the global layer mask info, a 4-byte length and its contents.
        position += 4 + ReadU32();
      }
      foreach (var (key, dataOffset, dataLength) in ReadTaggedBlocks(position, end)) {
        // These blocks are used only when the layer info proper produced no layers.
        if (key is "Lr16" or "Lr32" or "Layr")
          if (Layers.Count == 0 && dataLength > 0) ReadLayerInfo(dataOffset, dataOffset + dataLength);
      }
    }

    // Reads the signature/key/length list at pos up to end. A block is followed by the next one, or by the end.
    private List<(string key, long offset, long length)> ReadTaggedBlocks(long pos, long end) {
      var blocks = new List<(string key, long offset, long length)>();
      byte[] peek = new byte[7];
      while (pos + 12 <= end) {
        Seek(pos);
        // Seven bytes let a 4-byte signature be found at any offset from 0 to 3.
        int peeked = stream.ReadAtLeast(peek, peek.Length, throwOnEndOfStream: false);
        int signature = -1;
        for (int i = 0; i < 4 && i + 4 <= peeked; i++)
          if (IsBlockSignature(peek, i)) { signature = i; break; }

        if (signature < 0) {
          break; // no block here
        } else if (signature > 0) {
          // The loop then re-reads at the new position, so up to three stray bytes before a
          // signature are passed over.
          pos += signature; // lenient offset adjustment
        } else {
          Seek(pos + 4);
          string key = ReadKey();
          long length = IsPsb && PsbLongKeys.Contains(key) ? ReadU64() : ReadU32();
          long dataOffset = Position;
          // With a 64-bit length field, dataOffset can already lie beyond end. The Math.Max keeps
          // the length at zero rather than negative in that case.
          length = Math.Min(length, Math.Max(end - dataOffset, 0)); // a length beyond the end is truncation
          blocks.Add((key, dataOffset, length));
          // pos gains at least the 12 header bytes, so the loop always ends.
          pos = dataOffset + length;
        }
      }
      return blocks;
    }

    private static bool IsBlockSignature(byte[] b, int i) =>
      b[i] == '8' && b[i + 1] == 'B' && (                  // "8BIM" or "8B64"
        (b[i + 2] == 'I' && b[i + 3] == 'M') || (b[i + 2] == '6' && b[i + 3] == '4'));

    // The layer info: the layer count (negative if the first alpha channel is transparency data for the merged
    // image), the layer records, then the layers' image data in the same order.
    private void ReadLayerInfo(long start, long end) {
      Seek(start);
      int layerCount = ReadI16();
      MergedTransparency = layerCount < 0;
      // ReadI16 returns an int, so -32768 becomes 32768 without overflow.
      layerCount = Math.Abs(layerCount);

      List<PsdLayer> layers = new List<PsdLayer>(layerCount);
      for (int i = 0; i < layerCount; i++) layers.Add(ReadLayerRecord());

      // The channel data begins right after the last layer record, and channels are stored back to
      // back.
      long channelDataPos = Position;
      foreach (PsdLayer layer in layers) {
        foreach (PsdChannel channel in layer.Channels) {
          channel.Offset = channelDataPos;
          // When the compression field lies beyond the file, Compression stays 0.
          if (channelDataPos + 2 <= fileEnd) {
            Seek(channelDataPos);
            channel.Compression = ReadU16();
          }
          // Each length is at most 2^61 - 1, and the running sum is capped at 2^62 - 1, so adding
          // the next length cannot overflow a long.
          channelDataPos = Math.Min(channelDataPos + channel.Length, MaxPos);
        }
      }
      // Both conditions are only logged; the layers are still kept.
      if (channelDataPos > end) Util.log("PSD: layer pixel data is longer than the layer info section.");
      if (channelDataPos > fileEnd) Util.log("PSD: file is truncated inside the layer pixel data.");
      Layers = layers;
    }

    private PsdLayer ReadLayerRecord() {
      PsdLayer layer = new PsdLayer {
        Top = ReadI32(), Left = ReadI32(), Bottom = ReadI32(), Right = ReadI32(),
      };
      int channelCount = ReadU16();
      for (int i = 0; i < channelCount; i++) {
        int id = ReadI16();
        long length = ReadLength(); // 64-bit in PSB
        layer.Channels.Add(new PsdChannel(id, length));
      }
      byte[] blendSignature = ReadBytes(4);
      if (blendSignature[0] != '8' || blendSignature[1] != 'B' ||
          blendSignature[2] != 'I' || blendSignature[3] != 'M')
        Util.log("PSD: unexpected blend mode signature in a layer record.");
      layer.BlendMode = ReadKey();
      layer.Opacity = ReadU8();
      layer.Clipping = ReadU8();
      layer.Flags = ReadU8();
      ReadU8(); // filler

      long extraLength = ReadU32();
      long extraEnd = Position + extraLength;

      long maskLength = ReadU32();
      // The check measures against the remaining bytes of the record rather than the file. A mask
      // over 16 MiB still throws in ReadBytes, and that discards all layers.
      if (maskLength > extraEnd - Position)
        throw new InvalidDataException("Layer mask data runs past the end of its layer record.");
      ReadMasks(layer, ReadBytes(maskLength));

      long blendRangesLength = ReadU32(); // blending ranges
      if (blendRangesLength > extraEnd - Position)
        throw new InvalidDataException("Layer blending ranges run past the end of its layer record.");
      byte[] blendRanges = ReadBytes(blendRangesLength);
      // Any range other than the default full range (0 0 255 255) counts.
      for (int i = 0; i + 4 <= blendRanges.Length; i += 4)
        if (blendRanges[i] != 0 || blendRanges[i + 1] != 0 || blendRanges[i + 2] != 0xFF || blendRanges[i + 3] != 0xFF)
          layer.HasBlendRanges = true;

      int nameLength = ReadU8();
      // The legacy layer name is a Pascal string, padded to a multiple of four bytes together with its
      // length byte.
      layer.Name = Encoding.Latin1.GetString(ReadBytes(nameLength));
      // For example, a name length of 0 skips 3 bytes, a length of 3 skips 0, and a length of 5
      // skips 2, since 1 + 5 = 6 pads to 8.
      Skip((4 - (1 + nameLength) % 4) % 4);

      foreach (var (key, dataOffset, dataLength) in ReadTaggedBlocks(Position, extraEnd)) {
        layer.BlockKeys.Add(key);
        ReadLayerBlock(layer, key, dataOffset, dataLength);
      }
      // The next record always starts at extraEnd, however much the tagged blocks consumed.
      Seek(extraEnd);

      // Coordinates past this run into the tens of megapixels of seek-and-zero work - just an ignored layer.
      if (!IsSaneRect(layer.Top, layer.Left, layer.Bottom, layer.Right)) {
        Util.log("PSD: layer \"" + layer.Name + "\" is too large, and was ignored.");
        // A zero-sized rectangle makes Width and Height 0, so ReadLayerChannel returns an empty
        // array without reading anything.
        layer.Right = layer.Left;
        layer.Bottom = layer.Top;
      }
      // Once a mask is dropped, FindMask returns null and that channel is read at the layer's own
      // size.
      layer.Masks.RemoveAll(mask => !IsSaneRect(mask.Top, mask.Left, mask.Bottom, mask.Right));
      return layer;
    }

    private static bool IsSaneRect(int top, int left, int bottom, int right) {
      // The subtraction is done in long because right - left can exceed the int range, for example
      // int.MaxValue - int.MinValue.
      long width = Math.Max((long) right - left, 0);
      long height = Math.Max((long) bottom - top, 0);
      return width <= 0x10000000 && height <= 0x10000000 && width * height <= 0x10000000;
    }

    private void ReadLayerBlock(PsdLayer layer, string key, long offset, long length) {
      Seek(offset);
      switch (key) {
      case "luni": // Unicode layer name, which Photoshop uses in place of the legacy name when present
        if (length < 4) break;
        long nameLength = ReadU32();
        // The length is checked as a long, so nameLength * 2 cannot overflow.
        if (nameLength * 2 > length - 4) break;
        // Trailing NULs are removed, and an empty result keeps the legacy name.
        string name = Encoding.BigEndianUnicode.GetString(ReadBytes(nameLength * 2)).TrimEnd('\0');
        if (name.Length > 0) layer.Name = name;
        break;
      case "lsct": // section divider setting
      case "lsdk":
        if (length < 4) break;
        // The value is clamped so that a huge type value does not turn negative in the int cast.
        layer.Section = (int) Math.Min(ReadU32(), int.MaxValue);
        // Twelve bytes hold the type, a signature and a blend key.
        if (length >= 12) {
          byte[] signature = ReadBytes(4);
          if (signature[0] == '8' && signature[1] == 'B' && signature[2] == 'I' && signature[3] == 'M')
            layer.BlendMode = ReadKey();
        }
        break;
      case "iOpa": // fill opacity: applied separately from the layer opacity
        if (length >= 1) layer.FillOpacity = ReadU8();
        break;
      }
    }

    // The mask data: a rectangle, default color and flags, then optionally a second rectangle with its own
    // flags and default color.
    private static void ReadMasks(PsdLayer layer, byte[] data) {
      // Eighteen bytes are the minimum: four Int32 bounds, the default color and the flags.
      if (data.Length < 18) return;
      layer.Masks.Add(new PsdMask(SpecialChannel.LayerMask,
        ReadI32(data, 0), ReadI32(data, 4), ReadI32(data, 8), ReadI32(data, 12), data[16], data[17]));
      if (data.Length >= 36 && layer.FindChannel(SpecialChannel.VectorMask) != null)
        layer.Masks.Add(new PsdMask(SpecialChannel.VectorMask,
          ReadI32(data, 20), ReadI32(data, 24), ReadI32(data, 28), ReadI32(data, 32), data[19], data[18]));
    }

    // --- Layer tree ----------------------------------------------------------------------------------------

    public bool MergedTransparency;

    // The layers in the file's order, with each group's contents as its Children. A divider opens a group,
    // which the group's own record closes.
    public List<PsdLayer> BuildLayerTree() {
      List<PsdLayer> root = new List<PsdLayer>();
      Stack<List<PsdLayer>> groups = new Stack<List<PsdLayer>>();
      groups.Push(root);
      int column = 0; // dividers past the nesting limit
      foreach (PsdLayer layer in Layers) {
        layer.Children = new List<PsdLayer>();
        if (layer.Section == 3) { // section divider: opens a group
          // At most 101 lists are ever on the stack. Dividers beyond that are counted in column,
          // and their group records are later added flat.
          if (groups.Count <= 100) groups.Push(new List<PsdLayer>()); else column++;
        } else if (layer.IsGroup) {
          if (column > 0) column--;
          else if (groups.Count > 1) {
            // The group record takes the contents gathered since its divider. It is then added to
            // the enclosing list, which is now on top. A group record with no open divider gets no
            // children.
            layer.Children = groups.Pop(); // closed by the group's own record
          }
          groups.Peek().Add(layer);
        } else {
          groups.Peek().Add(layer);
        }
      }
      while (groups.Count > 1) { // unterminated groups close at the end of the file
        List<PsdLayer> open = groups.Pop();
        // The contents of an unclosed group join the enclosing list directly, with no group layer
        // around them.
        groups.Peek().AddRange(open);
      }
      return root;
    }

    // Channel ids: -1 and 0, 1, 2 = transparency, R, G, B; -2 and -3 are the layer mask, vector mask.

    // Returns the layer's channel as 8-bit values over the drawn area. A missing channel reads as 0; masks are
    // their own size and position, everything else is the full area drawn.
    public byte[] ReadLayerChannel(PsdLayer layer, int channelId) {
      PsdChannel channel = layer.FindChannel(channelId);
      PsdMask mask = layer.FindMask(channelId);
      int width = mask?.Width ?? layer.Width, height = mask?.Height ?? layer.Height;
      // A length under 2 leaves no room for the compression field. Such a channel, like a missing
      // one, reads as all zeros.
      if (channel == null || channel.Length < 2 || width == 0 || height == 0) {
        if (channel == null) Util.log("PSD: layer \"" + layer.Name + "\" has no channel " + channelId + ".");
        return new byte[width * height];
      }

      // Rows are whole bytes. For example, a width of 10 takes 2 bytes at 1 bit and 40 bytes at 32
      // bits. The multiply is done in long so width * 32 cannot overflow.
      int rowBytes = (int) (((long) width * Depth + 7) / 8);
      try {
        // The 2 bytes skipped are the compression field, which Length also counts.
        byte[][] planes = ReadPlanes(channel.Offset + 2, channel.Offset + channel.Length, channel.Compression,
          count: 1, rows: height, rowBytes: rowBytes, wanted: null);
        // Channels with negative ids, meaning transparency and masks, are scaled linearly at 32
        // bits rather than companded.
        return To8Bit(planes[0], width, height, linear: channelId < 0);
      } catch (ImageDecodeException e) {
        Util.log("PSD: layer \"" + layer.Name + "\" channel " + channelId + ": " + e.Message);
        return new byte[width * height];
      }
    }

    // The merged image data: every channel, each over the whole canvas.
    public byte[][] ReadMergedChannels(bool[] wanted) {
      if (MergedOffset < 0) throw new ImageDecodeException("This Photoshop file is truncated before its merged image data.");
      Seek(MergedOffset);
      // One compression field covers all merged planes.
      int compression = ReadU16();
      int rowBytes = (int) (((long) Width * Depth + 7) / 8);
      byte[][] planes = ReadPlanes(MergedOffset + 2, fileEnd, compression, count: ChannelCount, rows: Height,
        rowBytes, wanted);
      for (int i = 0; i < planes.Length; i++)
        if (planes[i] != null) planes[i] = To8Bit(planes[i], Width, Height, linear: i >= ColorChannels);
      return planes;
    }

    private byte[][] ReadPlanes(long pos, long end, int compression, int count, int rows,
                                int rowBytes, bool[] wanted) {
      byte[][] planes = new byte[count][];
      int planeBytes = rows * rowBytes;
      // Planes after the last wanted one are never read.
      int last = count - 1;
      // When nothing is wanted, LastIndexOf gives -1 and no plane is read.
      if (wanted != null) last = Array.LastIndexOf(wanted, true);

      switch (compression) {
      case 0: // raw
        for (int i = 0; i <= last; i++) {
          if (wanted != null && !wanted[i]) continue;
          planes[i] = new byte[planeBytes];
          // Plane i starts at pos + i * planeBytes. A short read leaves the rest of the plane
          // zero.
          if (ReadAvailable(pos + (long) i * planeBytes, planes[i], 0, planeBytes) < planeBytes)
            Util.log("PSD: image data is truncated.");
        }
        break;

      case 1: // RLE
        ReadRlePlanes(planes, pos, rows, rowBytes, last, wanted);
        break;

      case 2: case 3: // ZIP, optionally with delta prediction along each row
        ReadZipPlanes(planes, pos, end, predicted: compression == 3, rows, rowBytes, last, wanted);
        break;

      default:
        throw new ImageDecodeException("Unsupported Photoshop compression method " + compression + ".");
      }
      return planes;
    }

    // The row lengths table: one per plane row, then the packed data of every plane in order.
    private void ReadRlePlanes(byte[][] planes, long pos, int rows, int rowBytes, int last, bool[] wanted) {
      int countBytes = IsPsb ? 4 : 2;
      int tableBytes = rows * countBytes;
      byte[] counts = new byte[tableBytes];
      int[] rowLengths = new int[rows];
      // The count tables of all planes come first, including unwanted ones. For example, 3 planes
      // of 100 rows in PSD take 600 bytes.
      long dataPos = pos + (long) planes.Length * tableBytes;
      bool truncated = false;

      for (int i = 0; i <= last; i++) {
        // The buffer is cleared so that a short table read gives zero lengths instead of the
        // previous plane's.
        Array.Clear(counts);
        ReadAvailable(pos + (long) i * tableBytes, counts, 0, tableBytes);
        long packedBytes = 0;
        for (int row = 0; row < rows; row++) {
          long length = IsPsb
            ? BinaryPrimitives.ReadUInt32BigEndian(counts.AsSpan(row * 4))
            : BinaryPrimitives.ReadUInt16BigEndian(counts.AsSpan(row * 2));
          rowLengths[row] = (int) Math.Min(length, int.MaxValue);
          // Declared lengths are summed unclamped, so each plane's data starts where the file
          // places it.
          packedBytes += length;
        }

        if (wanted == null || wanted[i]) {
          // The buffer is limited to what remains in the file and to the largest array size. The
          // lower bound of 0 covers a data position beyond the file.
          byte[] packed = new byte[Math.Clamp(Math.Min(packedBytes, fileEnd - dataPos), 0, int.MaxValue - 64)];
          int packedActual = ReadAvailable(dataPos, packed, 0, packed.Length);
          byte[] plane = new byte[rows * rowBytes];
          int p = 0;
          for (int row = 0; row < rows; row++) {
            // A row never reads past the bytes actually read.
            int next = (int) Math.Min((long) p + rowLengths[row], packedActual);
            if (UnpackBits(packed, p, next, plane, row * rowBytes, rowBytes) < rowBytes) truncated = true;
            p = next;
          }
          planes[i] = plane;
        }
        // The position advances for skipped planes too, because the planes are packed back to
        // back.
        dataPos += packedBytes;
      }
      if (truncated) Util.log("PSD: short or missing rows of RLE data padded with zeros.");
    }

    // Returns the number of bytes produced; a row stops at the first incomplete packet, leaving the rest
    // zero.
    private static int UnpackBits(byte[] src, int pos, int end, byte[] dst, int dstPos, int size) {
      int written = 0;
      while (pos < end && written < size) {
        int header = src[pos++];
        if (header < 128) { // literal run
          int count = Math.Min(Math.Min(header + 1, end - pos), size - written);
          Array.Copy(src, pos, dst, dstPos + written, count);
          written += count;
          // pos moves by the full run even when fewer bytes were copied, which ends the loop at
          // end.
          pos += header + 1;
        } else if (header > 128) { // repeat run: 257 - header copies of the next byte
          if (pos >= end) break;
          int count = Math.Min(257 - header, size - written);
          dst.AsSpan(dstPos + written, count).Fill(src[pos++]);
          written += count;
        }
      }
      return written;
    }

    private void ReadZipPlanes(byte[][] planes, long pos, long end, bool predicted,
                               int rows, int rowBytes, int last, bool[] wanted) {
      byte[] z = new byte[Math.Clamp(Math.Min(end, fileEnd) - pos, 0, int.MaxValue - 64)];
      int zActual = ReadAvailable(pos, z, 0, z.Length);
      int planeBytes = rows * rowBytes;
      using ZLibStream zlib = new ZLibStream(new MemoryStream(z, 0, zActual), CompressionMode.Decompress);
      bool broken = false;
      for (int i = 0; i <= last; i++) {
        byte[] plane = new byte[planeBytes];
        if (!broken) {
          try {
            int got = zlib.ReadAtLeast(plane, planeBytes, throwOnEndOfStream: false);
            if (got < planeBytes) Util.log("PSD: ZIP-compressed image data is truncated.");
          } catch (InvalidDataException e) {
            Util.log("PSD: damaged ZIP-compressed image data (" + e.Message + ").");
            // After damage, every later plane stays zero.
            broken = true;
          }
        }
        if (wanted != null && !wanted[i]) continue;
        if (predicted) UndoPrediction(plane, rows, rowBytes);
        planes[i] = plane;
      }
    }

    private void UndoPrediction(byte[] plane, int rows, int rowBytes) {
      byte[] scratch24 = Depth == 32 ? new byte[rowBytes] : null;
      for (int row = 0; row < rows; row++) {
        int pos = row * rowBytes;
        if (Depth == 16) {
          int last = 0;
          for (int i = pos; i + 1 < pos + rowBytes; i += 2) {
            // At 16 bits, each value is the running sum of the big-endian 16-bit deltas, modulo
            // 65536.
            last = (last + (plane[i] << 8 | plane[i + 1])) & 0xFFFF;
            plane[i] = (byte) (last >> 8);
            plane[i + 1] = (byte) last;
          }
        } else {
          // At 8 and 32 bits, the sum runs over single bytes and wraps at 256.
          for (int i = pos + 1; i < pos + rowBytes; i++) plane[i] += plane[i - 1];
          if (scratch24 != null) { // 32-bit rows store their bytes split into four groups of `width` each
            int width = rowBytes / 4;
            for (int x = 0; x < width; x++)
              for (int k = 0; k < 4; k++) scratch24[x * 4 + k] = plane[pos + k * width + x];
            Array.Copy(scratch24, 0, plane, pos, width * 4);
          }
        }
      }
    }

    // Converts one plane of raw PSD data to 8 bits per value; 32-bit color planes are sRGB-companded, the
    // others scaled linearly.
    private byte[] To8Bit(byte[] raw, int width, int height, bool linear) {
      int n = width * height;
      switch (Depth) {
      case 8:
        // The raw array itself is returned.
        return raw;

      case 16:
        // the high byte of each big-endian value
        byte[] eight16 = new byte[n];
        // The value is truncated, not rounded: 0x12FF gives 0x12.
        for (int i = 0; i < n; i++) eight16[i] = raw[i * 2];
        return eight16;

      case 32: {
        byte[] eight32 = new byte[n];
        for (int i = 0; i < n; i++) {
          double v = BinaryPrimitives.ReadSingleBigEndian(raw.AsSpan(i * 4));
          eight32[i] = linear ? LinearToByte(v) : ColorConversion.LinearToSrgbByte(v);
        }
        return eight32;
      }

      default: { // 1 bit: a set bit is black
        byte[] eight1 = new byte[n];
        // Each row is padded to a whole byte.
        int rowBytes = (width + 7) / 8;
        for (int y = 0; y < height; y++)
          for (int x = 0; x < width; x++) {
            bool black = (raw[y * rowBytes + (x >> 3)] & (0x80 >> (x & 7))) != 0;
            eight1[y * width + x] = black ? (byte) 0 : (byte) 255;
          }
        return eight1;
      }
      }
    }

    private static byte LinearToByte(double v) {
      // This returns 0 for NaN and for negative values. 0.5 maps to 128.
      if (!(v > 0)) return 0;
      return v >= 1 ? (byte)255 : (byte)(int)(v * 255 + 0.5);
    }

    // --- Color modes ---

    // The color image planes as 8-bit values for display.
    public byte[][] ToDisplayColor(byte[][] planes) {
      switch (ColorMode) {
      case 3: // RGB, as stored
        return new byte[][] { planes[0], planes[1], planes[2] };

      case 4: // CMYK: cyan, magenta, yellow then black
        return CmykToRgb(planes[0], planes[1], planes[2], planes[3]);

      case 9: // Lab: only the first three channels, with the legacy 8-bit encoding
        return LabToRgb(planes[0], planes[1], planes[2]);

      case 2: { // Indexed: through the palette (256 reds, then 256 greens, then 256 blues)
        byte[][] rgb = new byte[3][];
        for (int c = 0; c < 3; c++) {
          rgb[c] = new byte[planes[0].Length];
          // The index is at most 255, so c * 256 + index stays within the 768 palette bytes.
          for (int i = 0; i < rgb[c].Length; i++) rgb[c][i] = Palette[c * 256 + planes[0][i]];
        }
        return rgb;
      }

      case 8: // Duotone
        Util.log("PSD: duotone image shown as grayscale.");
        return new[] { planes[0] };

      case 7: // Multichannel: only the first channel is shown
        Util.log("PSD: multichannel image; only the first channel is shown, as grayscale.");
        return new[] { planes[0] };

      default: // Bitmap and grayscale: the plane as-is
        return new[] { planes[0] };
      }
    }

    // Whole-image CMYK -> RGB. The planes are stored inverted (255 is no ink), so each color is its product
    // with black.
    private static byte[][] CmykToRgb(byte[] c, byte[] m, byte[] y, byte[] k) {
      byte[][] rgb = new byte[][] { new byte[c.Length], new byte[c.Length], new byte[c.Length] };
      for (int i = 0; i < c.Length; i++) {
        // With c = 255 (no ink) and k = 128, the result is (32640 + 127) / 255 = 128. Both planes
        // at 255 give 255.
        rgb[0][i] = (byte)((c[i] * k[i] + 127) / 255);
        rgb[1][i] = (byte)((m[i] * k[i] + 127) / 255);
        rgb[2][i] = (byte)((y[i] * k[i] + 127) / 255);
      }
      return rgb;
    }

    // Whole-image Lab -> RGB, for 8-bit Lab files, which store L in 0-255 (L*255/100) and a/b offset by 128.
    // The conversions are cached per distinct color.
    private static byte[][] LabToRgb(byte[] lp, byte[] ap, byte[] bp) {
      byte[][] rgb = new byte[][] { new byte[lp.Length], new byte[lp.Length], new byte[lp.Length] };
      var cache = new Dictionary<int, int>();
      for (int i = 0; i < lp.Length; i++) {
        // The three bytes pack into a 24-bit key, one per distinct Lab triple.
        int key = (lp[i] << 16) | (ap[i] << 8) | bp[i];
        if (!cache.TryGetValue(key, out int rgbInt)) {
          // For example, L = 255 maps to 100 and a = 128 maps to 0.
          rgbInt = ColorConversion.LabToRgb(lp[i] * 100.0 / 255.0, ap[i] - 128, bp[i] - 128);
          cache[key] = rgbInt;
        }
        rgb[0][i] = (byte)(rgbInt >> 16);
        rgb[1][i] = (byte)(rgbInt >> 8);
        rgb[2][i] = (byte)rgbInt;
      }
      return rgb;
    }

    // --- Helpers -------------------------------------------------------------------------------------------

    private const long MaxPos = (1L << 62) - 1;

    private static int ReadI32(byte[] data, int pos) => BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));

    // Every read here is bounded by the file length: a corrupt length field may otherwise ask for a huge array
    // that its file doesn't contain, instead of being read as far as the end of the file.
    private long Position => stream.Position;
    /// <summary>
    /// Seeks never go past the end of the file. Reads after such a seek throw or come up short.
    /// </summary>
    private void Seek(long position) => stream.Seek(Math.Min(position, fileEnd), SeekOrigin.Begin);
    private void Skip(long count) => Seek(Position + count);

    private int ReadU8() {
      int b = stream.ReadByte();
      if (b < 0) throw new EndOfStreamException();
      return b;
    }
    private int ReadU16() { stream.ReadExactly(scratch, 0, 2); return BinaryPrimitives.ReadUInt16BigEndian(scratch); }
    private int ReadI16() { stream.ReadExactly(scratch, 0, 2); return BinaryPrimitives.ReadInt16BigEndian(scratch); }
    private long ReadU32() { stream.ReadExactly(scratch, 0, 4); return BinaryPrimitives.ReadUInt32BigEndian(scratch); }
    private int ReadI32() { stream.ReadExactly(scratch, 0, 4); return BinaryPrimitives.ReadInt32BigEndian(scratch); }
    private long ReadU64() {
      stream.ReadExactly(scratch, 0, 8);
      ulong v = BinaryPrimitives.ReadUInt64BigEndian(scratch);
      // The cap of 2^61 - 1 leaves room for the offset and length sums elsewhere to stay within a
      // long.
      if (v > 0x1FFFFFFFFFFFFFFF) throw new InvalidDataException("Length is out of range.");
      return (long) v;
    }
    private long ReadLength() => IsPsb ? ReadU64() : ReadU32();
    private string ReadKey() { stream.ReadExactly(scratch, 0, 4); return Encoding.Latin1.GetString(scratch, 0, 4); }

    // Keys whose length field is 64-bit in PSB files
    private static readonly HashSet<string> PsbLongKeys = new() {
      "LMsk", "Lr16", "Lr32", "Layr", "Mt16", "Mt32", "Mtrn", "Alph", "FMsk", "lnk2", "FEid", "FXid", "PxSD",
    };

    private byte[] ReadBytes(long count) {
      // Lengths over 16 MiB count as damage, not as truncation.
      if (count > 16L * 1024 * 1024)
        throw new InvalidDataException("Field length is out of range.");
      // The remaining file size is checked before allocating, so a bogus length does not allocate
      // a huge array.
      if (count > fileEnd - Position) throw new EndOfStreamException();
      byte[] bytes = new byte[count];
      stream.ReadExactly(bytes);
      return bytes;
    }

    // First part of the buffer is what was read - EOF simply short, the same way on regular files and pipes.
    private int ReadAvailable(long position, byte[] buffer, int offset, int count) {
      if (position >= fileEnd) return 0;
      Seek(position);
      return stream.ReadAtLeast(buffer.AsSpan(offset, count), count, throwOnEndOfStream: false);
    }
  }

  internal sealed class PsdLayer {
    public string Name = "";
    public int Top, Left, Bottom, Right;
    public List<PsdChannel> Channels = new List<PsdChannel>();
    public List<PsdMask> Masks = new List<PsdMask>();
    public string BlendMode = "norm";
    public int Opacity = 255;
    public int FillOpacity = 255;
    public int Clipping; // 0 base, 1 non-base
    public int Flags;    // bit 1 hidden
    public int Section;  // 0 normal, 1 open folder, 2 closed folder, 3 divider
    public HashSet<string> BlockKeys = new();
    public bool HasBlendRanges; // any blending range other than the default full range
    public List<PsdLayer> Children = new(); // filled in by BuildLayerTree

    /// <summary>
    /// Differences are taken in long and floored at 0. The int cast relies on the bounds being
    /// checked by IsSaneRect.
    /// </summary>
    public int Width => (int) Math.Max((long) Right - Left, 0);
    public int Height => (int) Math.Max((long) Bottom - Top, 0);
    public bool Hidden => (Flags & 0x02) != 0;
    public bool IsGroup => Section is 1 or 2;

    public PsdChannel FindChannel(int id) => Channels.Find(c => c.Id == id);
    public PsdMask FindMask(int id) => Masks.Find(m => m.ChannelId == id);
  }

  internal sealed class PsdChannel {
    public readonly int Id;
    /// <summary>
    /// Channel data therefore starts 2 bytes after Offset.
    /// </summary>
    public readonly long Length; // the length field covers the compression field too
    public long Offset;
    public int Compression;

    public PsdChannel(int id, long length) { Id = id; Length = length; }
  }

  // A layer mask or vector mask record, with its own bounds.
  internal sealed class PsdMask {
    public readonly int ChannelId;
    public readonly int Top, Left, Bottom, Right;
    public readonly int DefaultColor;
    public readonly int Flags; // bit 1 disabled

    public PsdMask(int channelId, int top, int left, int bottom, int right, int defaultColor, int flags) {
      ChannelId = channelId; Top = top; Left = left; Bottom = bottom; Right = right;
      DefaultColor = defaultColor; Flags = flags;
    }

    public bool Disabled => (Flags & 0x02) != 0;
    public int Width => (int) Math.Max((long) Right - Left, 0);
    public int Height => (int) Math.Max((long) Bottom - Top, 0);
  }

  // Special channel ids, as stored in a layer record
  internal static class SpecialChannel {
    public const int LayerMask = -2;
    public const int VectorMask = -3;
  }
}
