using System;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Threading;

using License = NReco.PdfRenderer.License;

namespace NReco.PdfRenderer {
/// <summary>
/// Converts PDF document to image file.
/// </summary>
public class PdfToImageConverter {

	private static readonly object _syncLock = new object();

	private string _toolPath;
    public string ToolPath {
        get { return _toolPath; }
        set { _toolPath = value; }
    }

	private string _toolExeName = null;
	public string ToolExeName {
		get { return _toolExeName; }
		set { _toolExeName = value; }
	}

    private string _tempFilesPath;
    public string TempFilesPath {
        get { return _tempFilesPath; }
        set { _tempFilesPath = value; }
    }

    private int? _dpi = null;
    public int? Dpi {
        get { return _dpi; }
        set { _dpi = value; }
    }

    private bool _antiAliasing = false;
    public bool EnableAntiAliasing {
        get { return _antiAliasing; }
        set { _antiAliasing = value; }
    }

    private bool _vectorAntiAliasing = false;
    public bool EnableVectorAntiAliasing {
        get { return _vectorAntiAliasing; }
        set { _vectorAntiAliasing = value; }
    }

    private int? _scaleTo = null;
    public int? ScaleTo {
        get { return _scaleTo; }
        set { _scaleTo = value; }
    }

    private string _customArgs = null;
    public string CustomArgs { 
        get { return _customArgs; }
        set { _customArgs = value; }
    }

    private System.Diagnostics.ProcessPriorityClass _procPriority = ProcessPriorityClass.Normal;
    public ProcessPriorityClass ProcessPriority { 
        get { return _procPriority; }
        set { _procPriority = value; }
    }

    private TimeSpan? _execTimeout = null;
    public TimeSpan? ExecutionTimeout { 
        get { return _execTimeout; }
        set { _execTimeout = value; }
    }

    public event EventHandler<DataReceivedEventArgs> LogReceived;

    License.LicenseValidator _licenseKey;

    /// <summary>
    /// Creates new instance of PdfToImageConverter.
    /// The converter tool will be located relative to the current directory (PdfRenderer folder).
    /// </summary>
    public PdfToImageConverter() {
        _licenseKey = License.Validator;
        ToolExeName = "pdftoppm.exe";
        // Based on the current directory at construction time, not on the assembly location.
        string toolPath = Path.Combine(Directory.GetCurrentDirectory(), "PdfRenderer");
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)){
            ToolExeName = "pdftoppm";
            // On other systems the tool is expected to be installed already. /usr/bin is chosen
            // whenever /usr/local/bin lacks it, without checking /usr/bin.
            toolPath = "/usr/local/bin";
            // check docker containers (for now it supports only alpine and debian based distributions);
            // since the latest package's location is unknown, need to try these common paths:
            if (!File.Exists( Path.Combine(toolPath, ToolExeName) )){
                toolPath = "/usr/bin";
            }
        }
        ToolPath = toolPath;
        TempFilesPath = Path.GetTempPath();
        ProcessPriority = ProcessPriorityClass.Normal;
        // These replace the false initializers, so both kinds of anti-aliasing are on unless
        // turned off.
        EnableAntiAliasing = true;
        EnableVectorAntiAliasing = true;
    }

    /// <summary>
    /// Extracts embedded executable files if it is required
    /// </summary>
    internal void ExtractEmbeddedTools() { 
        // on non-Windows platform it's assumed that poppler is already installed
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
        // Tools are found by resource name. Every embedded resource containing ".poppler." is
        // unpacked into ToolPath.
        var currAssembly = typeof(PdfToImageConverter).GetTypeInfo().Assembly;
        var resNames = currAssembly.GetManifestResourceNames();            
        const string libPrefix = ".poppler.";

        // Created outside the lock; CreateDirectory does nothing if the folder already exists.
        if (!Directory.Exists(ToolPath)) Directory.CreateDirectory(ToolPath);

        // only one instance of converter can extract assets
        lock (_syncLock) {
            foreach (var resName in resNames) {
                int extFilePosition = resName.IndexOf(libPrefix);
                if (extFilePosition >= 0) {
                    string extFileName = resName.Substring(extFilePosition + libPrefix.Length);
                    // The text after ".poppler.", minus its last extension, becomes the file name.
                    // A resource ending in ".poppler.pdftoppm.exe.gz" is written as
                    // "pdftoppm.exe".
                    string destFilePath = Path.Combine(ToolPath, Path.GetFileNameWithoutExtension(extFileName));
                    // Skips a tool file written after this assembly file, so a newer assembly or a
                    // missing tool causes it to be unpacked again.
                    if (File.Exists(destFilePath) && (File.GetLastWriteTime(destFilePath) > File.GetLastWriteTime(currAssembly.Location))) continue;

                    // Resources are stored gzip-compressed and are inflated in 64 KB chunks while
                    // being written.
                    using (var resStream = new GZipStream(currAssembly.GetManifestResourceStream(resName), CompressionMode.Decompress)) {
                        using (var file = new FileStream(destFilePath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                            var buffer = new byte[65536];
                            int n;
                            while ((n = resStream.Read(buffer, 0, buffer.Length)) > 0) {
                                file.Write(buffer, 0, n);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Generates image from PDF document page.
    /// </summary>
    /// <param name="pdfFile">PDF input file</param>
    /// <param name="page">page number (starting from 1)</param>
    public Image GenerateImage(string pdfFile, int page) {
        // The memory stream is left open because Image.FromStream needs it for the image's
        // lifetime.
        var ms = new MemoryStream();
        GenerateImage(pdfFile, page, ImageFormat.Png, ms);
        ms.Position = 0;
        return Image.FromStream(ms);
    }

    /// <summary>
    /// Generates image from PDF document page.
    /// </summary>
    /// <param name="pdfInputStream">PDF input stream</param>
    /// <param name="page">page number (starting from 1)</param>
    public Image GenerateImage(Stream pdfInputStream, int page) {
        var ms = new MemoryStream();
        GenerateImage(pdfInputStream, page, ImageFormat.Png, ms);
        ms.Position = 0;
        return Image.FromStream(ms);
    }

    /// <summary>
    /// First and last page are equal, which turns on -singlefile.
    /// </summary>
    public void GenerateImage(string pdfFile, int page, ImageFormat imgFormat, Stream output) {
        ConversionOptions req = new ConversionOptions() {
            pdfFile = pdfFile,
            firstPage = page,
            lastPage = page,
            imageFormat = imgFormat,
            outputStream = output
        };
        GenerateImage(req);
    }

    public void GenerateImage(Stream pdfInputStream, int page, ImageFormat imgFormat, Stream output) {
        ConversionOptions req = new ConversionOptions() {
            pdfInputStream = pdfInputStream,
            firstPage = page,
            lastPage = page,
            imageFormat = imgFormat,
            outputStream = output
        };
        GenerateImage(req);
    }

    void GenerateImage(ConversionOptions req) {
        // Without a valid license the output is watermarked. Stream output goes through an
        // in-memory PNG that is drawn on and then saved in the caller's format. File output is
        // stamped after the tool writes it.
        if (!_licenseKey.CheckLicense()) {
            Stream preferOutStream = req.outputStream;
            ImageFormat preferOutFormat = req.imageFormat;
            
            MemoryStream retryMemOut = null;
            if (req.outputStream != null) { 
                retryMemOut = new MemoryStream();
                req.outputStream = retryMemOut;
                // PNG keeps the page lossless until the watermark is drawn and the final format is
                // encoded.
                req.imageFormat = ImageFormat.Png;
            }

            GenerateImageWithPoppler(req);
            if (preferOutStream != null) {
                // retryMemOut is set whenever the caller gave a stream, since both come from
                // req.outputStream.
                retryMemOut.Position = 0;
                var img = Image.FromStream(retryMemOut);
                _licenseKey.DrawWatermark(img);
                img.Save(preferOutStream, _licenseKey.GetImageFormat(preferOutFormat.Name));
            } else {
                // With one page and -singlefile the tool writes the prefix plus the format
                // extension, so this names the file it just created.
                var outputFile = req.outputPath + req.imageFormat.Extension;
                _licenseKey.StampFile(outputFile);
            }

        } else {
            GenerateImageWithPoppler(req);
        }
    }
    

    /// <summary>
    /// Generates image from PDF document page.
    /// </summary>
    /// <param name="pdfFile">PDF input file</param>
    /// <param name="page">page number (starting from 1)</param>
    /// <param name="imgFormat">Output image format</param>
    /// <param name="outputFile">Output image file</param>
    public void GenerateImage(string pdfFile, int page, ImageFormat imgFormat, string outputFile) {
        // The tool appends its own extension, so the caller's extension is dropped:
        // "C:\out\page.png" becomes the prefix "C:\out\page".
        var outputFilePrefix = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileNameWithoutExtension(outputFile));
        ConversionOptions req = new ConversionOptions() {
            pdfFile = pdfFile,
            firstPage = page,
            lastPage = page,
            imageFormat = imgFormat,
            outputPath = outputFilePrefix
        };
        GenerateImage(req);
    }

    /// <summary>
    /// Generates image from PDF document page.
    /// </summary>
    /// <param name="pdfInputStream">PDF input stream</param>
    /// <param name="page">page number (starting from 1)</param>
    /// <param name="imgFormat">Output image format</param>
    /// <param name="outputFile">Output image file</param>
    public void GenerateImage(Stream pdfInputStream, int page, ImageFormat imgFormat, string outputFile) {
        var outputFilePrefix = Path.Combine(Path.GetDirectoryName(outputFile), Path.GetFileNameWithoutExtension(outputFile));
        ConversionOptions req = new ConversionOptions() {
            pdfInputStream = pdfInputStream,
            firstPage = page,
            lastPage = page,
            imageFormat = imgFormat,
            outputPath = outputFilePrefix
        };
        GenerateImage(req);
    }

    /// <summary>
    /// Generates images for all PDF document pages.
    /// </summary>
    /// <param name="pdfFile">PDF input file</param>
    /// <param name="imgFormat">Output image format</param>
    /// <param name="outputDir">Output directory</param>
    /// <returns>Array of generated image files</returns>
    public string[] GenerateImages(string pdfFile, ImageFormat imgFormat, string outputDir) {
        var req = new ConversionOptions { pdfFile = pdfFile, imageFormat = imgFormat, outputPath = outputDir };
        return GenerateImages(req);
    }

    /// <summary>
    /// Generates images for all PDF document pages.
    /// </summary>
    /// <param name="inputPdfStream">PDF input stream</param>
    /// <param name="imgFormat">Output image format</param>
    /// <param name="outputDir">Output directory</param>
    /// <returns>Array of generated image files</returns>
    public string[] GenerateImages(Stream inputPdfStream, ImageFormat imgFormat, string outputDir) {
        var req = new ConversionOptions { pdfInputStream = inputPdfStream, imageFormat = imgFormat, outputPath = outputDir };
        return GenerateImages(req);

    }

    /// <summary>
    /// Generates images for specified PDF document pages.
    /// </summary>
    /// <param name="pdfFile">PDF input file</param>
    /// <param name="firstPage">first page number</param>
    /// <param name="lastPage">last page number</param>
    /// <param name="imgFormat">Output image format</param>
    /// <param name="outputDir">Output directory</param>
    /// <returns>Array of generated image files</returns>
    public string[] GenerateImages(string pdfFile, int firstPage, int lastPage, ImageFormat imgFormat, string outputDir) {
        var req = new ConversionOptions { pdfFile = pdfFile, firstPage = firstPage, lastPage = lastPage, imageFormat = imgFormat, outputPath = outputDir };
        return GenerateImages(req);
    }

    /// <summary>
    /// Generates images for specified PDF document pages.
    /// </summary>
    /// <param name="inputPdfStream">PDF input stream</param>
    /// <param name="firstPage">first page number</param>
    /// <param name="lastPage">last page number</param>
    /// <param name="imgFormat">Output image format</param>
    /// <param name="outputDir">Output directory</param>
    /// <returns>Array of generated image files</returns>
    public string[] GenerateImages(Stream inputPdfStream, int firstPage, int lastPage, ImageFormat imgFormat, string outputDir) {
        var req = new ConversionOptions { pdfInputStream = inputPdfStream, firstPage = firstPage, lastPage = lastPage, imageFormat = imgFormat, outputPath = outputDir };
        return GenerateImages(req);
    }

    string[] GenerateImages(ConversionOptions req) {
        // Output files are named from the hash code of the input stream object or path string. The
        // tool names each page prefix-pagenumber plus the extension, or prefix plus the extension
        // for a one-page range (-singlefile), and the search below matches that pattern.
        var inputHashCode = (req.pdfInputStream != null) ? req.pdfInputStream.GetHashCode() : req.pdfFile.GetHashCode();
        var filePrefix = inputHashCode.ToString();

        if (!Directory.Exists(req.outputPath))  Directory.CreateDirectory(req.outputPath);

        // A copy is passed so that req.outputPath still names the directory used for the search.
        ConversionOptions procReq = new ConversionOptions {
            pdfFile = req.pdfFile,
            pdfInputStream = req.pdfInputStream,
            firstPage = req.firstPage,
            lastPage = req.lastPage,
            imageFormat = req.imageFormat,
            outputPath = Path.Combine(req.outputPath, filePrefix)
        };
        GenerateImageWithPoppler(procReq);
        var singleFile = req.firstPage != null && req.firstPage == req.lastPage;
        var outputFiles = Directory.GetFiles(req.outputPath, filePrefix + (singleFile ? "" : "-*") + req.imageFormat.Extension, SearchOption.TopDirectoryOnly);
        // Ordered by file name as strings.
        Array.Sort(outputFiles);

        // When unlicensed, only the first file in sorted order is stamped.
        if ((!_licenseKey.CheckLicense()) && (outputFiles.Length > 0)){
            _licenseKey.StampFile(outputFiles[0]);
        }
        return outputFiles;
    }

    string GenerateArgBoolean(bool val) {
        return val ? "yes" : "no";
    }

    static string EscapeArg(string value) {
        return value == null ? null : value.Replace("\"", "\\\"");
    }

    void GenerateImageWithPoppler(ConversionOptions commandReq) {
        
        ExtractEmbeddedTools();
        
        try { 
            var toolFullName = Path.Combine(ToolPath, ToolExeName);
            if (!File.Exists(toolFullName))
                throw new FileNotFoundException("Cannot find pdf-to-image tool: " + toolFullName);

            var distinctErr = "";

            // build cmd-line arguments
            var sb = new System.Text.StringBuilder();
            // The format Name becomes the tool switch, so a Name of "png" yields "-png".
            sb.Append( " -"+commandReq.imageFormat.Name );
            if (Dpi != null)
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " -r {0} ", Dpi.Value);

            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " -aa {0} ", GenerateArgBoolean(EnableAntiAliasing));
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " -aaVector {0} ", GenerateArgBoolean(EnableVectorAntiAliasing));
            // A null bound is not passed, leaving the tool to use the document's first or last
            // page.
            if (commandReq.firstPage != null)
                sb.AppendFormat(" -f {0}", commandReq.firstPage.Value);
            if (commandReq.lastPage!=null)
                sb.AppendFormat(" -l {0}", commandReq.lastPage.Value);
            // -singlefile also drops the page number from the output name, which the file stamping
            // in GenerateImage depends on.
            if (commandReq.firstPage != null && commandReq.lastPage != null
                && commandReq.firstPage == commandReq.lastPage)
                sb.Append(" -singlefile "); // It doesn't work with multiple pages when img filename specified
            if (ScaleTo != null)
                sb.AppendFormat(" -scale-to {0} ", ScaleTo.Value);
            // CustomArgs are inserted verbatim, without escaping, before the file arguments.
            if (!String.IsNullOrEmpty(CustomArgs))
                sb.AppendFormat(" {0} ", CustomArgs);
            
            // "-" makes the tool read the PDF from standard input. Quotes in paths are
            // backslash-escaped so the path stays one argument.
            sb.AppendFormat(" \"{0}\" ", commandReq.pdfInputStream != null ? "-" : EscapeArg(commandReq.pdfFile));
            // Without an output root the tool writes the image to standard output, which the
            // reader thread collects.
            if (commandReq.outputStream == null)
                sb.AppendFormat(" \"{0}\" ", EscapeArg(commandReq.outputPath));


            // setup main
			var procStartInfo = new ProcessStartInfo(toolFullName, sb.ToString());
			procStartInfo.CreateNoWindow = true;
            procStartInfo.UseShellExecute = false;
			// Relative paths in the arguments are resolved by the tool against this process's
			// current directory, as they are by the directory and file calls here.
			procStartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
			// Standard input and output are redirected only when used. Stderr is always read so a
			// failure has a message.
			procStartInfo.RedirectStandardInput = (commandReq.pdfInputStream != null);
			procStartInfo.RedirectStandardOutput = (commandReq.outputStream != null);
            procStartInfo.RedirectStandardError = true;

			var pdftoolProc = Process.Start(procStartInfo);
            // Only a non-default priority is applied, and only after start, so the tool begins at
            // normal priority.
            if (ProcessPriority != ProcessPriorityClass.Normal) { 
                pdftoolProc.PriorityClass = ProcessPriority;
            }


            distinctErr = String.Empty;
            // Keeps only the last non-empty stderr line, which becomes the exception message on
            // failure. LogReceived is raised on the process's event thread, not on the caller's
            // thread.
            pdftoolProc.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) {
                if (e.Data != null) {
                    if (e.Data != String.Empty) {
                        distinctErr = e.Data;
                        if (LogReceived != null) { 
                            LogReceived(this, e);
                        }
                    }
                }
            };
			// Must come after the handler is attached, or early stderr lines are read with no one
			// to receive them.
			pdftoolProc.BeginErrorReadLine();

            Hashing.StreamPump inputWriter = null;
            if (commandReq.pdfInputStream != null) {
                inputWriter = new Hashing.StreamPump(pdftoolProc, commandReq.pdfInputStream);
            }

            int readBytes = 0;
            Thread outputReader = null;
            if (commandReq.outputStream != null) {
                // Standard output is drained on its own thread while this thread waits, so a full
                // pipe cannot block the tool and stall the wait.
                outputReader = new Thread(delegate () {
                    readBytes = ReadAllBytes(pdftoolProc, commandReq.outputStream);
                });
                outputReader.Start();
            }

            WaitForProcess(pdftoolProc, inputWriter, outputReader);
            // A failure reading the caller's input stream replaces the tool's own stderr message.
            if (inputWriter != null && inputWriter.readException != null) {
                distinctErr = "Input stream read error: "+inputWriter.readException.Message;
            }
            CheckExitCode(pdftoolProc.ExitCode,distinctErr);

        } catch (PdfToImageException) {
            throw;
        } catch (Exception ex) {
            throw new PdfToImageException(-1, "Image generation failed: "+ex.Message, ex);
        }
        
    }

    void WaitForProcess(Process proc, Hashing.StreamPump inputWriter, Thread outputReader) {
        if (ExecutionTimeout != null) {
		    // The timeout must fit in int milliseconds, about 24.8 days.
		    if (!proc.WaitForExit((int)ExecutionTimeout.Value.TotalMilliseconds)) {
                // The timed wait can expire just as the process ends; in that case it counts as
                // finished and is not killed.
                if (!proc.HasExited) { 
                    proc.Kill();
                    if (inputWriter != null) { 
                        inputWriter.Stop();
                    }
                    if (outputReader!=null && outputReader.IsAlive) { 
                        // The reader and the input pump are told to stop so they do not outlive
                        // the killed process.
                        outputReader.Interrupt();
                    }
                    throw new PdfToImageException(-2, String.Format("Poppler process exceeded execution timeout ({0}) and was aborted", ExecutionTimeout));
                }
            } 
        } else {
            proc.WaitForExit();
        }

        // The parameterless WaitForExit also waits for asynchronously read redirected output
        // (stderr) to reach end of stream, which the timed overload does not. Standard output is
        // copied by the reader thread, which is joined so the caller's stream holds all of it.
        if (outputReader != null) {
            proc.WaitForExit(); 
            outputReader.Join();
        }
    }

    /// <summary>
    /// Reads until ReadProcessOutput returns 0, which happens at end of stream or on any read
    /// error.
    /// </summary>
    int ReadAllBytes(Process proc, Stream outputStream) {
        var buf = new byte[32 * 1024];
        int readBytes;
        var totalReadBytes = 0;
        while ((readBytes = ReadProcessOutput(proc, buf))>0) {
            outputStream.Write(buf, 0, readBytes);
            totalReadBytes += readBytes;
        }
        return totalReadBytes;
    }

    void CheckExitCode(int exitCode, string distinctErr) {
        if (exitCode != 0) {
            throw new PdfToImageException(exitCode, distinctErr);
        }
    }

    /// <summary>
    /// Any exception, including one from an interrupted or closed pipe, is reported as 0 bytes, so
    /// the copy loop simply stops.
    /// </summary>
    internal static int ReadProcessOutput(Process proc, byte[] buff) {
        try {
            return proc.StandardOutput.BaseStream.Read(buff, 0, buff.Length);
        } catch {
        }
        return 0;
    }

    /// <summary>
    /// Callers set one input, pdfFile or pdfInputStream. When outputStream is set, no output path
    /// is passed to the tool. Null page bounds are omitted from the arguments.
    /// </summary>
    internal class ConversionOptions {
        internal string pdfFile;
        internal Stream pdfInputStream;
        internal int? firstPage;
        internal int? lastPage;
        internal ImageFormat imageFormat;
        internal string outputPath;
        internal Stream outputStream;
    }
}

/// <summary>
/// PDF to image converter error
/// </summary>
public class PdfToImageException : Exception {

    private int _errCode = 0;
    public int ErrorCode {
        get { return _errCode; }
        private set { _errCode = value; }
    }

    public PdfToImageException(int errCode, string message) : base(message) {
        ErrorCode = errCode;
    }

    public PdfToImageException(int errCode, string message, Exception innerEx) : base(message, innerEx) {
        ErrorCode = errCode;
    }
}

/// <summary>
/// Converts PDF document to text file.
/// </summary>
public class PdfToTextConverter {

    private string _toolPath;
	public string ToolPath {
		get { return _toolPath; }
		set { _toolPath = value; }
	}

	private string _toolExeName = null;
	public string ToolExeName {
		get { return _toolExeName; }
		set { _toolExeName = value; }
	}

    private TimeSpan? _execTimeout = null;
    public TimeSpan? ExecutionTimeout { 
        get { return _execTimeout; }
        set { _execTimeout = value; }
    }

    private string _customArgs = null;
    public string CustomArgs { 
        get { return _customArgs; }
        set { _customArgs = value; }
    }

    License.LicenseValidator _licenseKey;

    /// <summary>
    /// Creates new instance of PdfToTextConverter.
    /// The converter tool will be located relative to the current directory (PdfRenderer folder).
    /// </summary>
    public PdfToTextConverter() {
        _licenseKey = License.Validator;

        ToolExeName = "pdftotext.exe";
        string toolPath = Path.Combine(Directory.GetCurrentDirectory(), "PdfRenderer");
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)){
            ToolExeName = "pdftotext";
            toolPath = "/usr/local/bin";
            // check docker containers (for now it supports only alpine and debian based distributions);
            // since the latest package's location is unknown, need to try these common paths:
            if (!File.Exists( Path.Combine(toolPath, ToolExeName) )){
                toolPath = "/usr/bin";
            }
        }
        ToolPath = toolPath;
    }

    /// <summary>
    /// Reuses the image converter's unpacking with this ToolPath; outside Windows it does nothing.
    /// </summary>
    void ExtractAssets() { new PdfToImageConverter() { ToolPath = ToolPath }.ExtractEmbeddedTools(); }

    /// <summary>
    /// Generates text from PDF document.
    /// </summary>
    /// <param name="pdfFile">PDF input file</param>
    public string GenerateText(string pdfFile) {
        var outputText = new MemoryStream();
        // A null stream means the path itself is passed to the tool.
        GenerateText(pdfFile, null, outputText);
        outputText.Position = 0;
        // Decoded with StreamReader's default UTF-8, matching -enc UTF-8 below.
        return new StreamReader(outputText).ReadToEnd();
    }

    /// <summary>
    /// Generates text from PDF document.
    /// </summary>
    /// <param name="inputPdfStream">PDF input stream</param>
    public string GenerateText(Stream inputPdfStream) {
        var outputText = new MemoryStream();
        // "-" as the file name makes the tool read the PDF from standard input.
        GenerateText("-", inputPdfStream, outputText);
        outputText.Position = 0;
        return new StreamReader(outputText).ReadToEnd();
    }

    static string EscapeArg(string value) {
        return value == null ? null : value.Replace("\"", "\\\"");
    }

    void GenerateText(string pdfFile, Stream inputPdfStream, Stream outputText) {
        try {
            ExtractAssets();
            string toolFullName = Path.Combine(ToolPath, ToolExeName);
            if (!File.Exists(toolFullName))
                throw new FileNotFoundException("Cannot find 'pdftotext' executable: " + toolFullName);

            var sb = new StringBuilder();
            sb.Append(" -enc UTF-8 ");
            if (!String.IsNullOrEmpty(CustomArgs)) {
                sb.Append(CustomArgs).Append(' ');
            }
            // The second "-" sends the text to standard output, so the reader thread below always
            // runs.
            sb.AppendFormat("\"{0}\" \"-\"", EscapeArg(pdfFile));

			var procStartInfo = new ProcessStartInfo(toolFullName, sb.ToString());
			procStartInfo.CreateNoWindow = true;
            procStartInfo.UseShellExecute = false;
			// The current directory, as in the image converter; relative paths resolve against
			// it.
			procStartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
			procStartInfo.RedirectStandardInput = (inputPdfStream != null);
			procStartInfo.RedirectStandardOutput = true;
            procStartInfo.RedirectStandardError = true;

			var pdftoolProc = Process.Start(procStartInfo);

            // Stays null if the tool writes nothing to stderr, so a failure can carry a null
            // message.
            string distinctErr = null;
            pdftoolProc.ErrorDataReceived += delegate (object sender, DataReceivedEventArgs e) {
                if (!String.IsNullOrEmpty(e.Data)) { 
                    distinctErr = e.Data;
                }
            };
			pdftoolProc.BeginErrorReadLine();

            Hashing.StreamPump inputWriter = null;
            if (inputPdfStream != null) {
                inputWriter = new Hashing.StreamPump(pdftoolProc, inputPdfStream);
            }
            var outputReader = new Thread(delegate () {
                ReadAllBytes(pdftoolProc, outputText);
            });
            outputReader.Start();

            WaitForProcess(pdftoolProc, inputWriter, outputReader);

            if (inputWriter != null && inputWriter.readException != null) {
                distinctErr = "Input stream read error: "+inputWriter.readException.Message;
            }
            CheckExitCode(pdftoolProc.ExitCode,distinctErr);
        } catch (Exception) {
            throw;
        }
    }

    void WaitForProcess(Process proc, Hashing.StreamPump inputWriter, Thread outputReader) {
        if (ExecutionTimeout != null) {
		    if (!proc.WaitForExit((int)ExecutionTimeout.Value.TotalMilliseconds)) {
                if (!proc.HasExited) { 
                    proc.Kill();
                    if (inputWriter != null) { 
                        inputWriter.Stop();
                    }
                    if (outputReader!=null && outputReader.IsAlive) { 
                        outputReader.Interrupt();
                    }
                    // A text timeout is reported with the image converter's exception type and
                    // code -2.
                    throw new PdfToImageException(-2, String.Format("Poppler process exceeded execution timeout ({0}) and was aborted", ExecutionTimeout));
                }
            } 
        } else {
            proc.WaitForExit();
        }

        if (outputReader != null) {
            proc.WaitForExit(); 
            outputReader.Join();
        }
    }

    void CheckExitCode(int exitCode, string distinctErr) {
        if (exitCode != 0) {
            // Failures here are plain Exceptions with no error code, unlike the image converter.
            throw new Exception(distinctErr);
        }
    }

    int ReadAllBytes(Process proc, Stream outputStream) {
        var buf = new byte[32 * 1024];
        int readBytes;
        var totalReadBytes = 0;
        while ((readBytes = ReadProcessOutput(proc, buf))>0) {
            outputStream.Write(buf, 0, readBytes);
            totalReadBytes += readBytes;
        }
        return totalReadBytes;
    }

    internal static int ReadProcessOutput(Process proc, byte[] buff) {
        try {
            return proc.StandardOutput.BaseStream.Read(buff, 0, buff.Length);
        } catch {
        }
        return 0;
    }

}

}
