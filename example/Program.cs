using TalnoBex.ImageFormats;

// Decodes a TIFF page, or a PSD/PSB file, and writes its pixels as a PAM file.
// Usage: INPUT OUTPUT.pam [PAGE]  or, for .psd and .psb, INPUT OUTPUT.pam [auto|merged|layers]
if (args.Length < 2)
{
	Console.Error.WriteLine("usage: example INPUT OUTPUT.pam [PAGE | auto|merged|layers]");
	return 2;
}
try
{
	ImageData image;
	using (var input = File.OpenRead(args[0]))
	{
		string extension = Path.GetExtension(args[0]).ToLowerInvariant();
		image = extension is ".psd" or ".psb"
			? PsdReader.Load(input, args.Length > 2 ? Enum.Parse<PsdImageSource>(args[2], ignoreCase: true) : PsdImageSource.Auto)
			: TiffReader.Load(input, args.Length > 2 ? int.Parse(args[2]) : 0);
	}
	Console.WriteLine(image.Width + "x" + image.Height);

	using var output = File.Create(args[1]);
	output.Write(System.Text.Encoding.ASCII.GetBytes("P7\nWIDTH " + image.Width + "\nHEIGHT " + image.Height
		+ "\nDEPTH 4\nMAXVAL 255\nTUPLTYPE RGB_ALPHA\nENDHDR\n"));
	byte[] rgba = (byte[])image.Data.Clone();
	for (int i = 0; i < rgba.Length; i += 4)
		(rgba[i], rgba[i + 2]) = (rgba[i + 2], rgba[i]);
	output.Write(rgba);
	return 0;
}
catch (Exception e) when (e is ImageDecodeException or ArgumentException or FormatException)
{
	Console.Error.WriteLine(e.Message);
	return 1;
}
