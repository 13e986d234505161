namespace NReco.PdfRenderer;
/// <summary>
/// Image format for storing rendering results
/// </summary>
public class ImageFormat {
	internal string Name;

	internal string Extension;

	/// <summary>
	/// Internal, so only the three static instances below exist. Name is the lowercase format name;
	/// Extension keeps its leading dot.
	/// </summary>
	internal ImageFormat( string name, string extension ) {
		Name = name;
		Extension = extension;
	}

	/// <summary>
	/// JPEG image format (use for photorealistic images)
	/// </summary>
	public static readonly ImageFormat Jpeg = new( "jpeg", ".jpg" );
	/// <summary>
	/// PNG image format (support for transparency)
	/// </summary>
	public static readonly ImageFormat Png = new( "png", ".png" );
	/// <summary>
	/// TIFF image format (supports multiple pages in a single file)
	/// </summary>
	public static readonly ImageFormat Tiff = new( "tiff", ".tif" );
}
