/*
 * Checks that PdfToTextConverter returns sample.pdf's text from a path, a stream and a relative
 * path, and that a missing input throws with an I/O error naming the file.
 */
using System;
using System.IO;
using Xunit;

namespace NReco.PdfRenderer.Tests {
	public class PdfToTextConverterTests : TestFiles {

		[Fact]
		public void GenerateTextReturnsPagesText() {
			var converter = new PdfToTextConverter();
			// Each page's text ends with two newlines and a form feed.
			Assert.Equal("First page text\n\n\fSecond page\n\n\f", converter.GenerateText(SamplePdf));
			using (var pdf = File.OpenRead(SamplePdf))
				Assert.Equal("First page text\n\n\fSecond page\n\n\f", converter.GenerateText(pdf));
			Assert.Equal("First page text\n\n\fSecond page\n\n\f", InOutDir(() => converter.GenerateText("sample.pdf")));
		}

		[Fact]
		public void FailureCarriesToolMessage() {
			var missing = Path.Combine(OutDir, "missing.pdf");
			var error = Assert.Throws<Exception>(() => new PdfToTextConverter().GenerateText(missing));
			Assert.StartsWith("I/O Error: Couldn't open file '" + missing + "'", error.Message);
		}
	}
}
