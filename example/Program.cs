using System;
using System.IO;
using NReco.PdfRenderer;

/// <summary>
/// Usage: mono Example.exe file.pdf outputDir
/// Prints the document info, its text and its embedded images, then renders every page to PNG.
/// </summary>
class Program {
	static void Main(string[] args) {
		if (args.Length != 2) {
			Console.Error.WriteLine("Usage: Example.exe file.pdf outputDir");
			Environment.Exit(1);
		}
		var pdfFile = args[0];
		var outputDir = args[1];

		var info = new PdfInfo().GetPdfInfo(pdfFile);
		Console.WriteLine("Pages: {0}", info.Pages);
		Console.WriteLine("PDF version: {0}", info.PdfVersion);
		Console.WriteLine("Page size: {0}", info.PageSize != null ? info.PageSize.RawValue : "");

		Console.WriteLine("Text:");
		Console.WriteLine(new PdfToTextConverter().GenerateText(pdfFile));

		Console.WriteLine("Images:");
		foreach (var img in new PdfImages().GetPdfImagesList(pdfFile))
			Console.WriteLine("page {0}: {1}x{2} {3}, {4} bytes", img.Page, img.Width, img.Height, img.Color, img.Size);

		Console.WriteLine("Rendered:");
		foreach (var file in new PdfToImageConverter().GenerateImages(pdfFile, ImageFormat.Png, outputDir))
			Console.WriteLine(Path.GetFileName(file));
	}
}
