using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace NReco.PdfRenderer.Tests {
	/// <summary>
	/// Only empty owners or keys are tried: one that passes those checks would leave every later render in the
	/// process throwing, since the validator is shared.
	/// </summary>
	public class LicenseTests : TestFiles {

		[Fact]
		public void WithoutKeyRenderedPagesCarryWatermark() {
			Assert.Null(License.GetLicense());
			Assert.Equal("Invalid license key", Assert.Throws<Exception>(() => License.SetLicenseKey("owner", "")).Message);
			Assert.Equal("Invalid license key", Assert.Throws<Exception>(() => License.SetLicenseKey("", "a2V5")).Message);
			Assert.Null(License.GetLicense());

			var toolOnly = Path.Combine(OutDir, "tool");
			var converter = new PdfToImageConverter { Dpi = 72 };
			var args = String.Format("-png -r 72 -f 1 -l 1 -singlefile \"{0}\" \"{1}\"", SamplePdf, toolOnly);
			Process.Start(new ProcessStartInfo(Path.Combine(converter.ToolPath, converter.ToolExeName), args) { UseShellExecute = false }).WaitForExit();
			using (var image = Image.FromFile(toolOnly + ".png"))
				Assert.False(HasWatermark(image));
			using (var image = converter.GenerateImage(SamplePdf, 1))
				Assert.True(HasWatermark(image));
		}
	}
}
