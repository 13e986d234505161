/*
 * Runs the pdfinfo tool as a child process and parses its key: value output into a PdfInformation
 * object. GetPdfInfo takes a path or a Stream. DoExecute builds the command with -isodates, starts
 * the process, collects each non-empty stdout line and, when a stream is given, pipes it to
 * standard input. DoPostExecute waits, honouring the optional timeout, and DoPostExecuteCheck
 * throws with the last stderr line on a nonzero exit. Parsing happens once, in the PdfInformation
 * constructor, after the process has exited.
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
	/// Wrapper for pdfinfo tool: reads PDF document information
	/// </summary>
	public class PdfInfo  {

		public string ToolPath { get; set; }
		public string ToolExeName { get; set; }
		public TimeSpan? ExecutionTimeout { get; set; }

		public string CustomArgs { get; set; }

		#region license key

		private static readonly object locker = new object();
		private License.LicenseValidator objLicense;

		#endregion

		/// <summary>
		/// On Windows the tool is pdfinfo.exe in a PdfRenderer folder under the current directory.
		/// Elsewhere it is pdfinfo in /usr/local/bin, or /usr/bin when it is not found there.
		/// </summary>
		public PdfInfo() {
			// license check
			objLicense = NReco.PdfRenderer.License.Validator;
			ToolExeName = "pdfinfo.exe";
			var defaultPdfToolsPath = Path.Combine(Directory.GetCurrentDirectory(), "PdfRenderer");
			if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
				ToolExeName = "pdfinfo";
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

		public class PdfInformation {
			/// <summary>
			/// Matches lines whose text before the first colon is only letters and spaces, such as
			/// Page size:   595 x 842 pts (A4). Both parts are trimmed afterward, so padding around
			/// the colon does not matter.
			/// </summary>
			private static Regex KeyValueRe = new Regex(@"^(?<key>[a-z ]*)[:]\s*(?<value>.*)$", RegexOptions.Compiled|RegexOptions.IgnoreCase|RegexOptions.Singleline);

			string[] logLines;

			/// <summary>
			/// Stays -1 when no Pages line appears or its value is not an integer.
			/// </summary>
			public int Pages { get; private set; } = -1;
			public bool Tagged { get; private set; }
			public bool Javascript { get; private set; }
			public bool Encrypted { get; private set; }
			public bool Optimized { get; private set; }
			public string PdfVersion { get; private set; }
			public DateTime? CreationDate { get; private set; }
			public PageSizeInfo PageSize { get; private set; }

			public IEnumerable<string> RawConsoleLog {
				get { return logLines; }
			}

			const string isYesStr = "yes";
			const string isNoStr = "no";

			internal PdfInformation(string[] consoleLines) {
				this.logLines = consoleLines;
				this.ProcessLogs();
			}

			/// <summary>
			/// Lines that do not match, or whose key has no handler, are ignored. Keys are looked
			/// up case-sensitively even though the regex ignores case. A repeated key is handled
			/// again on top of the earlier result.
			/// </summary>
			private void ProcessLogs() {
				var handlers = new Dictionary<string, Action<string>>();
				handlers["Pages"] = SetPages;
				handlers["Tagged"] = SetTagged;
				handlers["JavaScript"] = SetJavascript;
				handlers["Encrypted"] = SetEncrypted;
				handlers["Optimized"] = SetOptimized;
				handlers["PDF version"] = SetPdfVersion;
				handlers["CreationDate"] = SetCreationDate;
				handlers["Page size"] = SetPageSize;

				foreach (var logLine in logLines) {
					var m = KeyValueRe.Match(logLine);
					if (!m.Success)
						continue;
					var key = m.Groups["key"].Value.Trim();
					var value = m.Groups["value"].Value.Trim();
					Action<string> handler;
					if (handlers.TryGetValue(key, out handler))
						handler(value);
				}
			}

			private void SetPages(string valStr) {
				int c;
				if (Int32.TryParse(valStr, out c))
					Pages = c;
			}

			private void SetTagged(string valStr) {
				// True only for the exact lowercase text yes; any other value sets false, and a
				// missing line leaves the default false.
				Tagged = valStr == isYesStr;
			}

			private void SetJavascript(string valStr) {
				Javascript = valStr == isYesStr;
			}

			private void SetEncrypted(string valStr) {
				Encrypted = valStr == isYesStr;
			}

			private void SetOptimized(string valStr) {
				Optimized = valStr == isYesStr;
			}

			private void SetPdfVersion(string valStr) {
				PdfVersion = valStr;
			}

			/// <summary>
			/// The text is in ISO form because DoExecute passes -isodates. It is parsed with the
			/// current culture, and CreationDate stays null if parsing fails.
			/// </summary>
			private void SetCreationDate(string valStr) {
				DateTime dt;
				if (DateTime.TryParse(valStr, out dt))
					CreationDate = dt;
			}

			private void SetPageSize(string valStr) {
				PageSize = new PageSizeInfo(valStr);
			}

		}

		public enum PdfPageFormatType {
			Unknown,
			Letter,
			A0,
			A1,
			A2,
			A3,
			A4,
			A5,
			B4,
			B5
		}

		public class PageSizeInfo {

			public PdfPageFormatType PageFormat { get; private set; }
			public string RawValue { get; private set; }
			
			public PageSizeInfo(string rawValue) {
				this.RawValue = rawValue;
				this.PageFormat = ConvertToPageFormat(rawValue);
			}

			/// <summary>
			/// Only these exact strings map to a format, spacing and the parenthesized name
			/// included; any other text yields Unknown.
			/// </summary>
			static PdfPageFormatType ConvertToPageFormat (string rawValue) {
				switch (rawValue)
				{
					case "612 x 792 pts (letter)":
						return PdfPageFormatType.Letter;
					case "2384 x 3371 pts (A0)":
						return PdfPageFormatType.A0;
					case "1685 x 2384 pts (A1)":
						return PdfPageFormatType.A1;
					case "842 x 1190 pts (A3)":
						return PdfPageFormatType.A3;
					case "595 x 842 pts (A4)":
						return PdfPageFormatType.A4;
					case "420 x 595 pts (A5)":
						return PdfPageFormatType.A5;
					case "729 x 1032 pts (B4)":
						return PdfPageFormatType.B4;
					case "516 x 729 pts (B5)":
						return PdfPageFormatType.B5;
					default:
						return PdfPageFormatType.Unknown;
				}
			}
		}

		#endregion

		/// <summary>
		/// Output lines are added on a reader thread. The list is copied only after DoExecute
		/// returns, once the final untimed wait has let the reads finish.
		/// </summary>
		public PdfInformation GetPdfInfo(string pdfFile) {
			var logLines = new List<string>();
			DoExecute(pdfFile, null, (o => logLines.Add(o)) );
			return new PdfInformation(logLines.ToArray());
		}

		public PdfInformation GetPdfInfo(Stream inputPdfStream) {
			var logLines = new List<string>();
			// The dash is paired with the stream, which DoExecute pipes to the tool's standard
			// input.
			DoExecute("-", inputPdfStream, (o => logLines.Add(o)) );
			return new PdfInformation(logLines.ToArray());
		}

		/// <summary>
		/// Applied inside DoExecute to every path, including the dash, which passes unchanged. It
		/// doubles backslashes that precede a quote or end the value and escapes quotes, so the
		/// value survives the surrounding quotes.
		/// </summary>
		private static string EscapeArg(string value) {
			if (String.IsNullOrEmpty(value))
				return value;
			value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
			return Regex.Replace(value, @"(\\+)$", "$1$1");
		}


		#region ToolBase implementation
		
		private void DoExecute(string filePath, Stream inputFileStream, Action<string> onConsoleOut) {
            LicenseCheck();

			try {
				var toolExePath = Path.Combine(ToolPath, ToolExeName);
				if (!File.Exists(toolExePath))
					throw new FileNotFoundException("Cannot find 'pdfinfo' executable: "+toolExePath);

				var args = new StringBuilder();
				if (!String.IsNullOrEmpty(CustomArgs))
					args.Append(CustomArgs);
				// CustomArgs is appended with no separator; the leading space in this format keeps
				// it apart from -isodates.
				args.AppendFormat(" -isodates \"{0}\" ", EscapeArg(filePath));
				// Standard input is redirected only when a stream is supplied.
				var process = Process.Start(new ProcessStartInfo(toolExePath, args.ToString()) {
					CreateNoWindow = true,
					UseShellExecute = false,
					WorkingDirectory = Directory.GetCurrentDirectory(),
					RedirectStandardInput = (inputFileStream!=null),
					RedirectStandardOutput = true,
					RedirectStandardError = true
				});

				string consoleError = null;

				// Keeps only the last non-empty stderr line, which becomes the exception message.
				process.ErrorDataReceived += delegate(object o, DataReceivedEventArgs a) {
					if (!String.IsNullOrEmpty(a.Data))
						consoleError = a.Data;
				};

				process.OutputDataReceived += delegate(object o, DataReceivedEventArgs a) {
					if (!String.IsNullOrEmpty(a.Data))
						onConsoleOut(a.Data);
				};

				process.BeginErrorReadLine();
				process.BeginOutputReadLine();

				StreamPump copyStreamToProcessStream = null;
				if (inputFileStream != null) {
					copyStreamToProcessStream = new StreamPump(process, inputFileStream);
				}

				// wait until process is completed
				DoPostExecute(process, copyStreamToProcessStream);
				// A stream read failure replaces the stderr text as the message, but only a
				// nonzero exit code raises it.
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
			// If the process is still running after the timed wait, it is killed, the pump is
			// stopped and an exception is thrown.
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
		/// With a nonzero code the message is null if nothing reached stderr.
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
