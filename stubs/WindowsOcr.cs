// Stand-in for the Windows OCR API (Windows.Media.Ocr, Windows.Storage, Windows.Graphics.Imaging,
// Windows.Globalization) that OcrHelper.cs calls and that only Windows has. It keeps just the
// members OcrHelper uses and hands the real work to the tesseract command with its Japanese data
// (Debian packages tesseract-ocr and tesseract-ocr-jpn). Without them the engine is null.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string tag) { LanguageTag = tag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        string Path { get; }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }

    public sealed class StorageFile
    {
        readonly string _path;
        StorageFile(string path) { _path = path; }

        public static Task<StorageFile> GetFileFromPathAsync(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            return Task.FromResult(new StorageFile(path));
        }

        /// <summary>
        /// The mode is ignored and no file is opened, so the stream holds only the path, unlike
        /// Windows, where OpenAsync opens the file's contents.
        /// </summary>
        public Task<IRandomAccessStream> OpenAsync(FileAccessMode mode) => Task.FromResult<IRandomAccessStream>(new PathStream(_path));

        sealed class PathStream : IRandomAccessStream
        {
            public PathStream(string path) { Path = path; }
            public string Path { get; }
            public void Dispose() { }
        }
    }
}

namespace Windows.Graphics.Imaging
{
    public sealed class SoftwareBitmap : IDisposable
    {
        internal SoftwareBitmap(string path) { SourcePath = path; }
        internal string SourcePath { get; }
        public void Dispose() { }
    }

    public sealed class BitmapDecoder
    {
        readonly string _path;
        BitmapDecoder(string path) { _path = path; }

        /// <summary>
        /// Nothing is decoded here, whereas the Windows BitmapDecoder reads and decodes the image
        /// from the stream.
        /// </summary>
        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) => Task.FromResult(new BitmapDecoder(stream.Path));

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => Task.FromResult(new SoftwareBitmap(_path));
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrResult
    {
        /// <summary>
        /// Only Text is kept, while the Windows OcrResult also gives Lines and TextAngle.
        /// </summary>
        public string Text { get; internal set; }
    }

    public sealed class OcrEngine
    {
        readonly Language _language;
        OcrEngine(Language language) { _language = language; }

        /// <summary>tesseract とその日本語データがあるときだけエンジンを返す。</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            try
            {
                string langs = Run("--list-langs");
                foreach (string line in langs.Split('\n'))
                    if (line.Trim() == "jpn") return new OcrEngine(new Language("jpn"));
            }
            catch (Exception) { }
            return null;
        }

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            Task.Run(() => new OcrResult { Text = Run("\"" + bitmap.SourcePath + "\" stdout -l " + _language.LanguageTag + " --psm 6").Trim() });

        static string Run(string args)
        {
            var psi = new ProcessStartInfo("tesseract", args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, CreateNoWindow = true,
            };
            using (var p = Process.Start(psi))
            {
                p.ErrorDataReceived += delegate { };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }
    }
}
