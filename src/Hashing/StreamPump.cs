/*
 * Copies a stream into a child process's standard input on a background thread, which the
 * constructor starts. Read and write failures are stored in readException and writeException for
 * another thread to check, and standard input is closed on normal end or error so the process sees
 * end of input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Hashing;

class StreamPump {
	private Thread thread;
	private Process process;
	private Stream inputStream;

	internal Exception readException;
	internal Exception writeException;

	internal StreamPump( Process proc, Stream stream ) {
		process = proc;
		inputStream = stream;

		thread = new Thread( PumpInput );
		thread.Start();
	}

	internal void Stop() {
		if ( thread.IsAlive ) {
			thread.Abort();
		}
	}

	void PumpInput() {
		byte[] buffer = new byte[ 65536 ];
		Stream stream = process.StandardInput.BaseStream;

		while ( true ) {
			int bytestoread;
			try {
				bytestoread = inputStream.Read( buffer, 0, buffer.Length );
			} catch ( Exception ex ) {
				// communicate the exception to the main thread
				readException = ex;
				process.StandardInput.Close();
				return;
			}

			// A zero-byte read marks end of the input stream.
			if ( bytestoread <= 0 ) {
				break;
			}

			try {
				stream.Write( buffer, 0, bytestoread );
				// Flushing each chunk hands data to the process without waiting for the buffer to
				// fill.
				stream.Flush();
			} catch ( Exception ex ) {
				// don't ignore exceptions that may represent something important
				// communicate the exception to the main thread
				writeException = ex;
				process.StandardInput.Close();
				return;
			}
		}

		process.StandardInput.Close();
	}
}
