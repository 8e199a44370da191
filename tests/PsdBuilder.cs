using System.IO.Compression;
using System.Text;

namespace TalnoBex.ImageFormats.Tests;

/// <summary>Writes the big-endian structures of a Photoshop file for the tests.</summary>
sealed class PsdBuilder
{
	private readonly List<byte> bytes = new();

	public PsdBuilder U8(int v) { bytes.Add((byte)v); return this; }
	public PsdBuilder U16(int v) => U8(v >> 8).U8(v);
	public PsdBuilder U32(int v) => U16(v >> 16).U16(v);
	public PsdBuilder Raw(params byte[] data) { bytes.AddRange(data); return this; }
	public PsdBuilder Str(string s) => Raw(Encoding.ASCII.GetBytes(s));

	/// <summary>A section behind its 32-bit length.</summary>
	public PsdBuilder Section(Action<PsdBuilder> body)
	{
		var inner = new PsdBuilder();
		body?.Invoke(inner);
		return U32(inner.bytes.Count).Raw(inner.bytes.ToArray());
	}

	public byte[] ToArray() => bytes.ToArray();

	public sealed record Layer(int Left, int Right, int[] Ids, byte[][] Channels)
	{
		public string Blend { get; init; } = "norm";
		public int Opacity { get; init; } = 255;
		public int Clipping { get; init; }
		public int Flags { get; init; }
		public int Divider { get; init; } // lsct type: 1 group, 3 its divider
		public byte[] Mask { get; init; } = [];
	}

	/// <summary>A one-row-high document with width pixels: header, colour data, resources, layers, merged data.</summary>
	public static byte[] File(int mode, int depth, int width, int height, int channels, byte[] merged,
		Action<PsdBuilder> layers = null, Action<PsdBuilder> resources = null, byte[] colorData = null)
		=> new PsdBuilder().Str("8BPS").U16(1).Raw(new byte[6]).U16(channels).U32(height).U32(width).U16(depth).U16(mode)
			.Section(p => p.Raw(colorData ?? [])).Section(resources).Section(layers).Raw(merged).ToArray();

	public static Action<PsdBuilder> Resource(int id, params byte[] data) => p =>
	{
		p.Str("8BIM").U16(id).U16(0).U32(data.Length).Raw(data);
		if (data.Length % 2 != 0) p.U8(0);
	};

	/// <summary>The layer info (count negative for merged transparency) with raw channel data, and no global mask.</summary>
	public static Action<PsdBuilder> Layers(int count, params Layer[] layers) => p => p.Section(q =>
	{
		q.U16(count);
		foreach (var l in layers)
		{
			q.U32(0).U32(l.Left).U32(1).U32(l.Right).U16(l.Ids.Length);
			for (int i = 0; i < l.Ids.Length; i++) q.U16(l.Ids[i]).U32(2 + l.Channels[i].Length);
			q.Str("8BIM").Str(l.Blend).U8(l.Opacity).U8(l.Clipping).U8(l.Flags).U8(0).Section(e =>
			{
				e.Section(m => m.Raw(l.Mask)).U32(0).U32(0); // mask, blending ranges, empty name
				if (l.Divider != 0) e.Str("8BIMlsct").U32(4).U32(l.Divider);
			});
		}
		foreach (var l in layers)
			foreach (var channel in l.Channels) q.U16(0).Raw(channel);
	}).U32(0);

	/// <summary>Merged image data: raw (0), RLE (1), ZIP (2) or ZIP with prediction (3) of 8- or 32-bit planes.</summary>
	public static byte[] Merged(int compression, int rowBytes, int depth, params byte[][] planes)
	{
		var p = new PsdBuilder().U16(compression);
		if (compression == 0)
			foreach (var plane in planes) p.Raw(plane);
		else if (compression == 1)
		{
			// Every row as one repeat run when its bytes are all alike, else as one literal run.
			var rows = planes.SelectMany(plane => plane.Chunk(rowBytes)).ToList();
			var packed = rows.Select(r => r.All(v => v == r[0]) ? new[] { (byte)(257 - r.Length), r[0] } : [(byte)(r.Length - 1), .. r]).ToList();
			packed.ForEach(r => p.U16(r.Length));
			packed.ForEach(r => p.Raw(r));
		}
		else
		{
			var all = planes.SelectMany(plane => plane.Chunk(rowBytes)).SelectMany(row => compression == 2 ? row : Predict(row, depth)).ToArray();
			var zipped = new MemoryStream();
			using (var zlib = new ZLibStream(zipped, CompressionLevel.Optimal)) zlib.Write(all);
			p.Raw(zipped.ToArray());
		}
		return p.ToArray();
	}

	// 32-bit rows are first split into their four byte planes; then each byte is stored less the one before.
	private static byte[] Predict(byte[] row, int depth)
	{
		int width = row.Length / 4;
		byte[] d = depth == 32 ? row.Select((_, i) => row[i % width * 4 + i / width]).ToArray() : (byte[])row.Clone();
		for (int i = d.Length - 1; i > 0; i--) d[i] -= d[i - 1];
		return d;
	}
}
