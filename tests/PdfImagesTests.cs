/*
 * Checks that PdfImages lists and extracts the one image on sample.pdf's second page, whether the
 * PDF comes as a path, a stream or a path relative to the current directory. It also checks that
 * listed sizes with unit suffixes turn into bytes, and that a missing input throws with an I/O
 * error naming the file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace NReco.PdfRenderer.Tests {
	public class PdfImagesTests : TestFiles {

		[Fact]
		public void GetPdfImagesListDescribesEmbeddedImage() {
			var pdfImages = new PdfImages { ExecutionTimeout = TimeSpan.FromMinutes(1) };
			using (var pdf = File.OpenRead(SamplePdf)) {
				foreach (var list in new[] { pdfImages.GetPdfImagesList(SamplePdf), pdfImages.GetPdfImagesList(pdf) }) {
					var image = Assert.Single(list);
					// Page 2 and 4x2 rgb match the image TestFiles describes, and the tuple
					// compares all five fields at once.
					Assert.Equal((2, 4, 2, "rgb", 57L), (image.Page, image.Width, image.Height, image.Color, image.Size));
				}
			}
			// Rows arriving after the timed wait were lost in a few calls out of a hundred.
			for (int i = 0; i < 300; i++)
				Assert.Single(pdfImages.GetPdfImagesList(SamplePdf));
			Assert.Single(InOutDir(() => pdfImages.GetPdfImagesList("sample.pdf")));
		}

		[Fact]
		public void ListedSizeUnitsBecomeBytes() {
			var sizes = new[] { "48B", "3.1K", "2M" }.Select(size =>
				new PdfImages.PdfImageInfo("   1     0 image     100   100  rgb     3   8  jpeg   no        10  0    72    72 " + size + " 10%").Size);
			Assert.Equal(new[] { 48L, 3174L, 2097152L }, sizes);
		}

		[Fact]
		public void GetPdfImagesExtractsImageFiles() {
			var pdfImages = new PdfImages();
			// Path and stream output go to separate subfolders, so each call's array can be
			// checked as holding a single file of its own.
			var fromPath = pdfImages.GetPdfImages(SamplePdf, Path.Combine(OutDir, "path"));
			string[] fromStream;
			using (var pdf = File.OpenRead(SamplePdf))
				fromStream = pdfImages.GetPdfImages(pdf, Path.Combine(OutDir, "stream"));
			foreach (var files in new[] { fromPath, fromStream }) {
				using (var image = Image.FromFile(Assert.Single(files)))
					Assert.Equal(new Size(4, 2), image.Size);
			}
		}

		[Fact]
		public void FailureCarriesToolMessage() {
			var missing = Path.Combine(OutDir, "missing.pdf");
			var error = Assert.Throws<Exception>(() => new PdfImages().GetPdfImagesList(missing));
			Assert.StartsWith("I/O Error: Couldn't open file '" + missing + "'", error.Message);
		}
	}
}
