namespace TalnoBex.ImageFormats;

/// <summary>
/// Thrown when an image stream cannot be decoded - corrupt or truncated data,
/// or a feature the decoder does not support.
/// </summary>
public class ImageDecodeException : Exception
{
    /// <summary>
    /// Only the message is kept; TiffReader wraps bounds and format failures from parsing in this
    /// type and appends the inner message to its own text.
    /// </summary>
    public ImageDecodeException(string message) : base(message) { }
}

/// <summary>
/// Which PSD image source to decode when a file can supply both the flattened
/// composite and its individual layers.
/// </summary>
public enum PsdImageSource
{
    /// <summary>The merged composite if present and usable, otherwise the layers.</summary>
    Auto,
    /// <summary>The flattened image, ignoring any layer data.</summary>
    Merged,
    /// <summary>Reconstruct the image purely from the layers.</summary>
    Layers,
}
