/*
 * Checks PdfToImageConverter's rendering: image size from Dpi and ScaleTo, the format written to a
 * stream or a file, the file names returned for single pages and ranges, and the error codes of
 * failures. Each test writes into its own OutDir, and HasWatermark looks for the mark drawn near
 * the top-left corner of a rendered page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;
using DrawingFormat = System.Drawing.Imaging.ImageFormat;

namespace NReco.PdfRenderer.Tests {
	public class PdfToImageConverterTests : TestFiles {

		[Fact]
		public void GenerateImageSizeFollowsDpiAndScaleTo() {
			// At 72 dpi one point is one pixel, so Letter's 612x792 points give a 612x792 image.
			using (var image = new PdfToImageConverter { Dpi = 72 }.GenerateImage(SamplePdf, 1))
				Assert.Equal(new Size(612, 792), image.Size);
			using (var pdf = File.OpenRead(SamplePdf))
			using (var image = new PdfToImageConverter { ScaleTo = 150, ExecutionTimeout = TimeSpan.FromMinutes(1) }.GenerateImage(pdf, 2))
				Assert.Equal(new Size(150, 100), image.Size);
			using (var image = InOutDir(() => new PdfToImageConverter { Dpi = 72 }.GenerateImage("sample.pdf", 1)))
				Assert.Equal(new Size(612, 792), image.Size);
		}

		[Fact]
		public void GenerateImageToStreamWritesAskedFormat() {
			// DrawingFormat aliases System.Drawing's ImageFormat, whose name clashes with the
			// library's own; each pair maps the asked format to the RawFormat the decoded image
			// must report.
			var formats = new[] { (ImageFormat.Jpeg, DrawingFormat.Jpeg), (ImageFormat.Png, DrawingFormat.Png) };
			foreach (var (format, expected) in formats) {
				var output = new MemoryStream();
				using (var pdf = File.OpenRead(SamplePdf))
					new PdfToImageConverter().GenerateImage(pdf, 1, format, output);
				// Writing left the position at the end, and Image.FromStream reads from the
				// current position.
				output.Position = 0;
				using (var image = Image.FromStream(output))
					Assert.Equal(expected, image.RawFormat);
			}
		}

		[Fact]
		public void GenerateImageToFileUsesFormatExtension() {
			var converter = new PdfToImageConverter();
			// The ".out" extension is replaced by the format's, so this file is read back as
			// first.png and second.out as second.jpg.
			converter.GenerateImage(SamplePdf, 1, ImageFormat.Png, Path.Combine(OutDir, "first.out"));
			using (var pdf = File.OpenRead(SamplePdf))
				converter.GenerateImage(pdf, 2, ImageFormat.Jpeg, Path.Combine(OutDir, "second.out"));
			using (var image = Image.FromFile(Path.Combine(OutDir, "first.png"))) {
				Assert.Equal(DrawingFormat.Png, image.RawFormat);
				Assert.True(HasWatermark(image));
			}
			using (var image = Image.FromFile(Path.Combine(OutDir, "second.jpg")))
				Assert.Equal(new Size(625, 417), image.Size);
		}

		[Fact]
		public void GenerateImagesReturnsCreatedFilesInNameOrder() {
			var converter = new PdfToImageConverter();
			var all = converter.GenerateImages(SamplePdf, ImageFormat.Png, Path.Combine(OutDir, "all"));
			// Only the part from the last '-' is compared, since the prefix before the page number
			// is not fixed here.
			Assert.Equal(new[] { "-1.png", "-2.png" }, all.Select(f => f.Substring(f.LastIndexOf('-'))));
			using (var first = Image.FromFile(all[0]))
				Assert.True(HasWatermark(first));
			using (var pdf = File.OpenRead(SamplePdf)) {
				var range = converter.GenerateImages(pdf, 1, 2, ImageFormat.Jpeg, Path.Combine(OutDir, "range"));
				Assert.Equal(new[] { "-1.jpg", "-2.jpg" }, range.Select(f => f.Substring(f.LastIndexOf('-'))));
			}
		}

		[Fact]
		public void GenerateImagesOnePageRangeReturnsItsFile() {
			var converter = new PdfToImageConverter();
			var fromPath = converter.GenerateImages(SamplePdf, 2, 2, ImageFormat.Png, OutDir);
			string[] fromStream;
			using (var pdf = File.OpenRead(SamplePdf))
				fromStream = converter.GenerateImages(pdf, 2, 2, ImageFormat.Png, OutDir);
			// Both calls write page 2 into the same folder, so their file names must differ for
			// the first file to survive.
			Assert.NotEqual(Assert.Single(fromPath), Assert.Single(fromStream));
			using (var image = Image.FromFile(fromStream[0])) {
				Assert.Equal(new Size(625, 417), image.Size);
				Assert.True(HasWatermark(image));
			}
		}

		[Fact]
		public void TiffOutputIsFoundUnderToolExtension() {
			var converter = new PdfToImageConverter();
			converter.GenerateImage(SamplePdf, 1, ImageFormat.Tiff, Path.Combine(OutDir, "page.tiff"));
			// Asked for page.tiff, the file is found as page.tif.
			using (var image = Image.FromFile(Path.Combine(OutDir, "page.tif"))) {
				Assert.Equal(DrawingFormat.Tiff, image.RawFormat);
				Assert.True(HasWatermark(image));
			}
			string[] all;
			using (var pdf = File.OpenRead(SamplePdf))
				all = converter.GenerateImages(pdf, ImageFormat.Tiff, OutDir);
			Assert.Equal(new[] { "-1.tif", "-2.tif" }, all.Select(f => f.Substring(f.LastIndexOf('-'))));
			using (var first = Image.FromFile(all[0]))
				Assert.True(HasWatermark(first));
		}

		[Fact]
		public void FailuresCarryErrorCodes() {
			var converter = new PdfToImageConverter();
			var logged = new List<string>();
			converter.LogReceived += (sender, e) => logged.Add(e.Data);
			// Page 5 is past the 2-page document, and the same message is also the last line
			// passed to LogReceived.
			var pastEnd = Assert.Throws<PdfToImageException>(() => converter.GenerateImage(SamplePdf, 5));
			Assert.Equal(99, pastEnd.ErrorCode);
			Assert.Equal("Wrong page range given: the first page (5) can not be after the last page (2).", pastEnd.Message);
			Assert.Equal(pastEnd.Message, logged.Last());

			// A 1 ms limit on a 600 dpi render times out as code -2, while a ToolPath with no tool
			// in it gives -1.
			var slow = new PdfToImageConverter { Dpi = 600, ExecutionTimeout = TimeSpan.FromMilliseconds(1) };
			Assert.Equal(-2, Assert.Throws<PdfToImageException>(() => slow.GenerateImage(SamplePdf, 1)).ErrorCode);

			var noTool = new PdfToImageConverter { ToolPath = OutDir };
			Assert.Equal(-1, Assert.Throws<PdfToImageException>(() => noTool.GenerateImage(SamplePdf, 1)).ErrorCode);
		}
	}
}
