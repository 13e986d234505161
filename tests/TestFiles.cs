using System;
using System.Drawing;
using System.IO;

// libgdiplus crashes when two threads draw text at once (the watermark), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NReco.PdfRenderer.Tests {
	/// <summary>
	/// Absolute paths of the shipped PDFs, and an output folder for each test that is removed after it.
	/// sample.pdf: page 1 Letter (612x792 pts) with text, page 2 300x200 pts with text and one 4x2 RGB image.
	/// script.pdf: one page and a document-level JavaScript action.
	/// </summary>
	public abstract class TestFiles : IDisposable {
		protected static readonly string SamplePdf = Data("sample.pdf");
		protected static readonly string ScriptPdf = Data("script.pdf");
		protected readonly string OutDir = Path.Combine(Path.GetTempPath(), "pdfrenderer-tests-" + Guid.NewGuid().ToString("N"));

		protected TestFiles() {
			Directory.CreateDirectory(OutDir);
		}

		static string Data(string name) {
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
		}

		/// <summary>
		/// Runs call with OutDir, holding a copy of sample.pdf, as the current directory, for a relative path.
		/// </summary>
		protected T InOutDir<T>(Func<T> call) {
			File.Copy(SamplePdf, Path.Combine(OutDir, "sample.pdf"));
			var current = Environment.CurrentDirectory;
			Environment.CurrentDirectory = OutDir;
			try {
				return call();
			} finally {
				Environment.CurrentDirectory = current;
			}
		}

		public void Dispose() {
			Directory.Delete(OutDir, true);
		}

		/// <summary>
		/// True when something dark is drawn where the first watermark line goes (from y = 10); both sample
		/// pages are blank there.
		/// </summary>
		protected static bool HasWatermark(Image image) {
			using (var bitmap = new Bitmap(image)) {
				for (int y = 10; y < 30; y++)
					for (int x = 10; x < 100; x++)
						if (bitmap.GetPixel(x, y).R < 200)
							return true;
			}
			return false;
		}
	}
}
