using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace NReco.PdfRenderer.Tests {
	public class PdfInfoTests : TestFiles {

		[Fact]
		public void GetPdfInfoReadsDocumentInformation() {
			// With a timeout the tool is waited for by the timed path, which must still read every line.
			var pdfInfo = new PdfInfo { ExecutionTimeout = TimeSpan.FromMinutes(1) };
			using (var pdf = File.OpenRead(SamplePdf)) {
				foreach (var info in new[] { pdfInfo.GetPdfInfo(SamplePdf), pdfInfo.GetPdfInfo(pdf) }) {
					Assert.Equal(2, info.Pages);
					Assert.Equal("1.4", info.PdfVersion);
					Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), info.CreationDate.Value.ToUniversalTime());
					Assert.Equal(PdfInfo.PdfPageFormatType.Letter, info.PageSize.PageFormat);
				}
			}
			// Lines arriving after the timed wait were lost in a few calls out of a hundred.
			for (int i = 0; i < 300; i++)
				Assert.Equal("1.4", pdfInfo.GetPdfInfo(SamplePdf).PdfVersion);
			Assert.Equal(2, InOutDir(() => pdfInfo.GetPdfInfo("sample.pdf")).Pages);
		}

		[Fact]
		public void GetPdfInfoReadsJavaScriptFlag() {
			var info = new PdfInfo().GetPdfInfo(ScriptPdf);
			Assert.Contains(info.RawConsoleLog, line => Regex.IsMatch(line, @"^JavaScript:\s+yes$"));
			Assert.True(info.Javascript);
			Assert.False(new PdfInfo().GetPdfInfo(SamplePdf).Javascript);
		}

		[Fact]
		public void FailureCarriesToolMessage() {
			var missing = Path.Combine(OutDir, "missing.pdf");
			var error = Assert.Throws<Exception>(() => new PdfInfo().GetPdfInfo(missing));
			Assert.StartsWith("I/O Error: Couldn't open file '" + missing + "'", error.Message);
		}
	}
}
