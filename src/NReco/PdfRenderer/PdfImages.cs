/*
 * Runs the pdfimages command-line tool as a child process, either to list a PDF's embedded images
 * or to write them as files into a directory. Each public call builds its arguments and hands them
 * to DoExecute. DoExecute starts the process, sends each stdout line to a callback and, for Stream
 * input, pipes the PDF to standard input. DoPostExecute then waits, honouring the optional
 * timeout, and DoPostExecuteCheck turns a nonzero exit code into an exception. Listing output is
 * parsed line by line through ImageListCollector into PdfImageInfo records; extraction returns the
 * files it finds in the output directory afterward.
 */
namespace NReco.PdfRenderer {
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Diagnostics;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Runtime.InteropServices;

	using Hashing;

	/// <summary>
	/// Wrapper for pdfimages tool: extracts images (JPEG, PNG or PPM) from PDF
	/// </summary>
	public class PdfImages  {

		public string ToolPath { get; set; }
		public string ToolExeName { get; set; }
		/// <summary>
		/// When null, DoPostExecute waits without limit; otherwise the process is killed once this
		/// span passes.
		/// </summary>
		public TimeSpan? ExecutionTimeout { get; set; }

		/// <summary>
		/// Placed before the call-specific arguments on every command line, followed by a space.
		/// </summary>
		public string CustomArgs { get; set; }

		#region license key

		private static readonly object locker = new object();
		private License.LicenseValidator objLicense;

		#endregion

		/// <summary>
		/// On Windows the tool is pdfimages.exe in a PdfRenderer folder under the current
		/// directory. Elsewhere it is pdfimages in /usr/local/bin, or /usr/bin when it is not found
		/// there; /usr/bin is not checked.
		/// </summary>
		public PdfImages() {
			// license check
			objLicense = NReco.PdfRenderer.License.Validator;
			ToolExeName = "pdfimages.exe";
			var defaultPdfToolsPath = Path.Combine(Directory.GetCurrentDirectory(), "PdfRenderer");
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
				ToolExeName = "pdfimages";
				defaultPdfToolsPath = "/usr/local/bin";
				// possible 2nd
				if (!File.Exists(Path.Combine(defaultPdfToolsPath, ToolExeName)))
					defaultPdfToolsPath = "/usr/bin";
			}
			ToolPath = defaultPdfToolsPath;
		}

		/// <summary>
		/// Performs license check
		/// </summary>
		private void LicenseCheck () {
			new PdfToImageConverter { ToolPath = this.ToolPath }.ExtractEmbeddedTools();
		}

		#region PdfInfo

		/// <summary>
		/// Receives stdout lines in the order they arrive; DoExecute drops empty lines, so they
		/// never count here.
		/// </summary>
		internal class ImageListCollector {
			List<PdfImageInfo> items;
			int lineNum;

			internal ImageListCollector() {
				items = new List<PdfImageInfo>();
			}

			/// <summary>
			/// The first two lines received (lineNum 0 and 1) are treated as the table header and
			/// skipped; every later line becomes a PdfImageInfo.
			/// </summary>
			internal void AddLine(string line) {
				// skip header
				if (lineNum > 1)
					items.Add(new PdfImageInfo(line));
				lineNum++;
			}

			internal PdfImageInfo[] GetImages() {
				return items.ToArray();
			}
		}

		public class PdfImageInfo {

			public int Page { get; private set; }
			public int Num { get; private set; }
			public string Type { get; private set; }
			public int Width { get; private set; } 
			public int Height { get; private set; }
			public string Color { get; private set; }
			public int Comp { get; private set; }
			public int Bpc { get; private set; }
			public string Enc { get; private set; }
			public bool Interp { get; private set; }
			public int Xppi { get; private set; }
			public int Yppi { get; private set; }
			public long Size { get; private set; }
			public string RawLine { get; private set; }

			/// <summary>
			/// Splits a -list row on runs of spaces or tabs and reads fields by position, skipping
			/// indexes 10 and 11. A row with fewer than 15 fields throws IndexOutOfRangeException,
			/// and a numeric field that fails to parse becomes -1.
			/// </summary>
			internal PdfImageInfo(string line) {
				RawLine = line;
				var parts = line.Split(new char[] {' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
				Page = TryParseInt(parts[0], -1);
				Num = TryParseInt(parts[1], -1);
				Type = parts[2];
				Width = TryParseInt(parts[3], -1);
				Height = TryParseInt(parts[4], -1);
				Color = parts[5];
				Comp = TryParseInt(parts[6], -1);
				Bpc = TryParseInt(parts[7], -1);
				Enc = parts[8];
				// Only the exact text yes counts as true.
				Interp = parts[9] == "yes";
				Xppi = TryParseInt(parts[12], -1);
				Yppi = TryParseInt(parts[13], -1);

				// The last field may end in a unit letter. For 12.5K, the text 12.5 parses
				// invariantly and the k case multiplies it to 12800 bytes. A trailing b or a final
				// digit leaves the number unscaled, and an unparseable number gives -1 before
				// scaling.
				var sizeStr = parts[14];
				var lastChr = sizeStr.Length > 0 ? sizeStr[sizeStr.Length-1] : '\0';
				var size = TryParseDecimal(char.IsDigit(lastChr) ? sizeStr : sizeStr.Substring(0, sizeStr.Length - 1), -1);
				switch (char.ToLower(lastChr)) {
					case 'k':
						size *= 1024;
						break;
					case 'm':
						size *= 1048576;
						break;
					case 'g':
						size *= 1073741824;
						break;
					case 'b':
						break;
				}
				// Convert.ToInt64 rounds a fractional byte count to a whole number.
				Size = Convert.ToInt64( size );
			}

			private int TryParseInt(string str, int defaultValue) {
				if (Int32.TryParse(str, out var n))
					return n;
				return defaultValue;
			}
			private decimal TryParseDecimal(string str, decimal defaultValue) {
				if (Decimal.TryParse(str, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var dec))
					return dec;
				return defaultValue;
			}
		}


		#endregion

		public PdfImageInfo[] GetPdfImagesList(string pdfFile) {
			var imagesReader = new ImageListCollector();
			// The path is escaped here because DoExecute only wraps it in quotes.
			DoExecute("-list", EscapeArg(pdfFile), null, imagesReader.AddLine);
			return imagesReader.GetImages();
		}

		public PdfImageInfo[] GetPdfImagesList(Stream inputPdfStream) {
			var imagesReader = new ImageListCollector();
			// The dash argument goes with the stream, which DoExecute pipes to the process's
			// standard input.
			DoExecute("-list", "-", inputPdfStream, imagesReader.AddLine);
			return imagesReader.GetImages();
		}

		/// <summary>
		/// Extracts PDF images to specified dir.
		/// </summary>
		/// <remarks>
		/// Each image will be saved to separate file named filename-&lt;imageIndex&gt;.ext
		/// </remarks>
		/// <param name="pdfFile"></param>
		/// <param name="outputDir"></param>
		/// <param name="options">additional pdfimages options (leave "-png" for PNG output, "-j" for JPEG output with original quality)</param>
		public string[] GetPdfImages(string pdfFile, string outputDir, string options = "-png") {			
			// The hash of the path string prefixes every output file. Any file already in
			// outputDir with the same prefix is returned as well.
			var filenamePrefix = pdfFile.GetHashCode().ToString();

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);
			// This format leaves the outer quotes to DoExecute: for file in.pdf and prefix path P,
			// the command line ends with -png "in.pdf" "P". Stdout is discarded.
			DoExecute(options, String.Format("{0}\" \"{1}", EscapeArg(pdfFile), EscapeArg(Path.Combine(outputDir, filenamePrefix))), null, o => { });

			// get images by filenamePrefix from outputDir
			var images = Directory.GetFiles(outputDir, filenamePrefix+"-*.*", SearchOption.TopDirectoryOnly);
			// Sorting returns the files in name order, whatever order the file system lists them
			// in.
			Array.Sort(images);
			return images;
		}

		/// <summary>
		/// Extracts PDF images to specified dir.
		/// </summary>
		/// <remarks>
		/// Each image will be saved to separate file named filename-&lt;imageIndex&gt;.ext
		/// </remarks>
		/// <param name="inputPdfStream"></param>
		/// <param name="outputDir"></param>
		/// <param name="options">additional pdfimages options (leave "-png" for PNG output, "-j" for JPEG output with original quality)</param>
		public string[] GetPdfImages(Stream inputPdfStream, string outputDir, string options = "-png") {			
			// The stream object's hash code serves as the file prefix.
			var filenamePrefix = inputPdfStream.GetHashCode().ToString();

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);
			DoExecute(options, String.Format("{0}\" \"{1}", "-", EscapeArg(Path.Combine(outputDir, filenamePrefix))), inputPdfStream, o => { });

			// get images by filenamePrefix from outputDir
			var images = Directory.GetFiles(outputDir, filenamePrefix + "-*.*", SearchOption.TopDirectoryOnly);
			Array.Sort(images);
			return images;
		}

		/// <summary>
		/// Uses Windows command-line quoting. Backslashes before a quote are doubled and the quote
		/// is escaped, so a\"b becomes a\\\"b. Trailing backslashes are doubled, so dir\ becomes
		/// dir\\ and cannot escape the closing quote added later. Null or empty input is returned
		/// unchanged.
		/// </summary>
		private static string EscapeArg(string value) {
			if (String.IsNullOrEmpty(value))
				return value;
			value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
			return Regex.Replace(value, @"(\\+)$", "$1$1");
		}


		#region ToolBase implementation
		
		private void DoExecute(string args, string filePath, Stream inputFileStream, Action<string> onConsoleOut) {
            // Runs before the executable is looked up and uses the current ToolPath.
            LicenseCheck();

			try {
				var toolExePath = Path.Combine(ToolPath, ToolExeName);
				if (!File.Exists(toolExePath))
					throw new FileNotFoundException("Cannot find 'pdfimages' executable: "+toolExePath);

				var toolArgs = new StringBuilder();
				if (!String.IsNullOrEmpty(CustomArgs)) {
					toolArgs.Append(CustomArgs);
					toolArgs.Append(' ');
				}

				toolArgs.Append(args);
				toolArgs.AppendFormat(" \"{0}\" ", filePath);
				// Standard input is redirected only when a stream is supplied; stdout and stderr
				// are always redirected and read asynchronously.
				var process = Process.Start(new ProcessStartInfo(toolExePath, toolArgs.ToString()) {
					CreateNoWindow = true,
					UseShellExecute = false,
					WorkingDirectory = Directory.GetCurrentDirectory(),
					RedirectStandardInput = (inputFileStream!=null),
					RedirectStandardOutput = true,
					RedirectStandardError = true
				});

				string consoleError = null;

				// Keeps only the last non-empty stderr line, which becomes the exception message
				// on failure.
				process.ErrorDataReceived += delegate(object o, DataReceivedEventArgs a) {
					if (!String.IsNullOrEmpty(a.Data))
						consoleError = a.Data;
				};

				process.OutputDataReceived += delegate(object o, DataReceivedEventArgs a) {
					if (!String.IsNullOrEmpty(a.Data))
						onConsoleOut(a.Data);
				};

				// Reading starts before the pump is created, so output is drained while the stream
				// is being written.
				process.BeginErrorReadLine();
				process.BeginOutputReadLine();

				StreamPump copyStreamToProcessStream = null;
				if (inputFileStream != null) {
					copyStreamToProcessStream = new StreamPump(process, inputFileStream);
				}

				// wait until process is completed
				DoPostExecute(process, copyStreamToProcessStream);
				// A failure reading the source stream replaces the stderr text as the message, but
				// it only surfaces when the exit code is nonzero.
				if (copyStreamToProcessStream != null && copyStreamToProcessStream.readException != null) {
					consoleError = "Input stream read error: " + copyStreamToProcessStream.readException.Message;
				}

				// check exitCode
				DoPostExecuteCheck(process.ExitCode, consoleError);

			} catch (Exception) {
				throw;
			}
		}
	
		private void DoPostExecute(Process process, StreamPump copyStreamToProcessStream) {
			// timedOut only means that a timeout is configured.
			var timedOut = ExecutionTimeout.HasValue;
			if (timedOut)
				process.WaitForExit((int)ExecutionTimeout.Value.TotalMilliseconds);
			else
				process.WaitForExit();
			// If the process is still running after the timed wait, it is killed and the input
			// pump stopped. The exception is then thrown before the exit code is read.
			if (timedOut && !process.HasExited) {
				process.Kill();
				if (copyStreamToProcessStream != null)
					copyStreamToProcessStream.Stop();
				throw new Exception(String.Format("Poppler process exceeded execution timeout ({0}) and was aborted", ExecutionTimeout));
			}
			// The timed wait does not wait for the asynchronously read output to reach its end.
			process.WaitForExit();
		}

		/// <summary>
		/// A zero exit code means success even if stderr had text. With a nonzero code the message
		/// is null if nothing reached stderr.
		/// </summary>
		private void DoPostExecuteCheck(int exitCode, string consoleError) {
			// assume evrything is OK in case of zero exit code
			if (exitCode != 0) {
				throw new Exception(consoleError);
			}
		}
		#endregion			
	}
}
