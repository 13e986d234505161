/*
 * Pumps a stream into a process's standard input on a background thread that starts at
 * construction, keeping any read or write exception for the caller to inspect.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace NReco.PdfRenderer {
	class CopyToStdIn {
		Thread CopyToStdInThread;
		Process CopyToStdInProcess;
		Stream Input;
		internal Exception InputReadError;
		internal Exception StdInWriteError;

		internal CopyToStdIn(Process proc, Stream input) {
			CopyToStdInProcess = proc;
			Input = input;
			CopyToStdInThread = new Thread(Run);
			CopyToStdInThread.Start();
		}

		/// <summary>
		/// Aborts the copy thread only while it is still running, such as when it is blocked on a
		/// read or write.
		/// </summary>
		internal void Stop() {
			if (CopyToStdInThread.IsAlive)
				CopyToStdInThread.Abort();
		}

		void Run() {
			var bufSize = 65536;
			var buf = new byte[bufSize];
			var stdInWriter = CopyToStdInProcess.StandardInput.BaseStream;
			while (true) {
				int bytesRead;
				try {
					bytesRead = Input.Read(buf, 0, buf.Length);
				} catch (Exception x) {
					InputReadError = x;
					CopyToStdInProcess.StandardInput.Close();
					// do not copy anything if input thread was terminated
					return;
				}
				// A zero-byte read means the input has ended, and the loop exit below closes
				// standard input so the process sees end of file.
				if (bytesRead <= 0) {
					break;
				}
				try {
					stdInWriter.Write(buf, 0, bytesRead);
					stdInWriter.Flush();
				} catch (Exception x) {
					// On a write failure standard input is not closed here.
					StdInWriteError = x;
					return;
				}
			}
			CopyToStdInProcess.StandardInput.Close();
		}

	}

}
