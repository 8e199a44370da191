namespace TalnoBex.ImageFormats;

internal static class Util
{
	/// <summary>Reports damaged data that the decoder gets past.</summary>
	public static void log(string message) => System.Diagnostics.Trace.WriteLine(message);
}
