/*
 * Runs the downloader end to end against a LoopbackServer on 127.0.0.1. Each test gets a fresh
 * temp folder and a 4096-byte random file served at /file.bin. Resume, proxy and FTP behaviour is
 * checked through the request lines and Range headers the server records. Settings and
 * localization are shared by the whole process, so tests run one at a time and Dispose puts back a
 * new settings object. Slow downloads use the Start helper, which waits until Status shows a
 * running download before the test cancels it or polls it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The settings and the localization are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkDownloader.Tests
{
    public sealed class DownloadTests : IDisposable
    {
        /// <summary>
        /// The Guid gives each test instance its own folder, so files left by one test never look
        /// like partial downloads to another.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "DarkDownloaderTests-" + Guid.NewGuid().ToString("N"));
        private readonly LoopbackServer _server = new LoopbackServer();
        private readonly byte[] _data = new byte[4096];

        public DownloadTests()
        {
            // The fixed seed makes the bytes repeatable, and random content means a shifted or
            // doubled chunk would not compare equal.
            new Random(7).NextBytes(_data);
            _server.Files["/file.bin"] = _data;
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Tests change the cap, proxy and timeout on the shared settings, so each test ends by
            // replacing them.
            DarkDownloaderSettings.CurrentSettings = new DarkDownloaderSettings();
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private string Destination(string name)
        {
            return Path.Combine(_folder, name);
        }

        // Runs a download on a worker thread, as a caller that polls Status does.
        private static Thread Start(DarkDownloader downloader, string url, string path, Action<string> done)
        {
            Thread worker = new Thread(() => done(downloader.Download(url, path)));
            worker.Start();
            // IsAlive ends the wait if the download finishes or fails before IsDownloading is ever
            // seen true, so the loop cannot spin forever.
            while (!downloader.Status.IsDownloading && worker.IsAlive)
            {
                Thread.Sleep(5);
            }
            return worker;
        }

        [Fact]
        public void DownloadsOverHttpIntoMissingFolders()
        {
            DarkDownloader downloader = new DarkDownloader();
            string path = Destination("a/b/file.bin");

            // The a/b folders do not exist yet, so a null result means the downloader created
            // them.
            Assert.Null(downloader.Download(_server.Url("file.bin"), path));
            Assert.Equal(_data, File.ReadAllBytes(path));
            Assert.Equal("Finished download for file.bin.", downloader.Status.Status);
            Assert.Equal(1f, downloader.Status.Progress);
            Assert.False(downloader.Status.IsDownloading);
        }

        [Theory]
        [InlineData(1000, false, "bytes=1000-")] // partial file, continued
        [InlineData(1000, true, "bytes=1000-")] // the server answers the range with the whole file
        [InlineData(5000, false, null)] // local file longer than the server's
        [InlineData(4096, false, null)] // complete local file
        public void ResumesOnlyAPartialFile(int localLength, bool ignoreRanges, string expectedRange)
        {
            string path = Destination("file.bin");
            // The local file is the served data followed by 1000 zero bytes, cut to localLength.
            // With 1000 it holds the first 1000 real bytes. With 5000 it holds all 4096 plus 904
            // zeros. With 4096 it is an exact copy.
            File.WriteAllBytes(path, _data.Concat(new byte[1000]).Take(localLength).ToArray());
            _server.IgnoreRanges = ignoreRanges;

            Assert.Null(new DarkDownloader().Download(_server.Url("file.bin"), path));
            Assert.Equal(_data, File.ReadAllBytes(path));
            // Only the partial file sends "bytes=1000-". When ignoreRanges makes the server answer
            // with the whole file, the result must still equal the data, so the body must not be
            // appended after the kept 1000 bytes.
            Assert.Equal(expectedRange == null ? new string[0] : new[] { expectedRange }, _server.Ranges);
        }

        [Fact]
        public void RedownloadReplacesAFileThatLooksComplete()
        {
            string path = Destination("file.bin");
            byte[] stale = new byte[_data.Length];
            // The stale file has the server's length but the wrong bytes. A plain download keeps
            // it, and the third argument true replaces it.
            File.WriteAllBytes(path, stale);

            Assert.Null(new DarkDownloader().Download(_server.Url("file.bin"), path));
            Assert.Equal(stale, File.ReadAllBytes(path));
            Assert.Null(new DarkDownloader().Download(_server.Url("file.bin"), path, true));
            Assert.Equal(_data, File.ReadAllBytes(path));
        }

        [Fact]
        public void CancelStopsARunningDownloadOnly()
        {
            // At 1000 bytes a second the 4096-byte file takes several seconds, which leaves time
            // for the refused second call and for Cancel.
            DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond = 1000;
            DarkDownloader downloader = new DarkDownloader();
            string path = Destination("file.bin");
            string result = "not returned";

            Thread worker = Start(downloader, _server.Url("file.bin"), path, r => result = r);
            // The same downloader refuses a second download while one runs.
            Assert.Equal("Downloader is already working", downloader.Download(_server.Url("file.bin"), Destination("other.bin")));
            downloader.Cancel();
            worker.Join();

            Assert.Equal("Download has been canceled", result);
            Assert.True(downloader.Status.HasBeenCanceled);
            Assert.Equal("Failed download for file.bin.", downloader.Status.Status);

            DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond = 0;
            // Cancel while nothing runs must not affect the next download, which here must succeed
            // and overwrite the partial file.
            downloader.Cancel();
            Assert.Null(downloader.Download(_server.Url("file.bin"), path, true));
            Assert.Equal(_data, File.ReadAllBytes(path));
        }

        [Fact]
        public void BandwidthCapSlowsTheDownloadAndReportsProgress()
        {
            // At 1400 bytes a second, 4096 bytes take close to three seconds, so the 1.8-second
            // bound leaves a margin.
            DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond = 1400;
            DarkDownloader downloader = new DarkDownloader();
            string path = Destination("file.bin");
            string result = "not returned";
            HashSet<string> statuses = new HashSet<string>();
            Stopwatch watch = Stopwatch.StartNew();

            Thread worker = Start(downloader, _server.Url("file.bin"), path, r => result = r);
            while (!worker.Join(10))
            {
                // Status may be null before the first text appears. The set keeps each distinct
                // value seen while polling every 10 ms.
                statuses.Add(downloader.Status.Status ?? "");
            }

            Assert.Null(result);
            Assert.True(watch.Elapsed.TotalSeconds > 1.8, watch.Elapsed.ToString());
            Assert.Equal(_data, File.ReadAllBytes(path));
            // The pattern expects a whole percentage, then downloaded size, total size and speed,
            // each with one decimal.
            Assert.Contains(statuses, s => Regex.IsMatch(s, @"^Downloading file\.bin \d+% - \d+\.\d out of \d+\.\d @ \d+\.\d\.$"));
            Assert.True(downloader.Status.DownloadSpeed > 0);
        }

        [Fact]
        public void SilentDownloadLeavesStatusTextAlone()
        {
            DarkDownloader downloader = new DarkDownloader();
            string path = Destination("file.bin");

            // The fourth argument true asks for a silent download, which must leave Status as
            // null.
            Assert.Null(downloader.Download(_server.Url("file.bin"), path, false, true));
            Assert.Equal(_data, File.ReadAllBytes(path));
            Assert.Null(downloader.Status.Status);
        }

        [Fact]
        public void ProxySettingSendsTheRequestThroughTheProxy()
        {
            DarkDownloaderSettings.CurrentSettings.UseProxy = true;
            // The proxy is the loopback server itself. The .invalid host never resolves, so a
            // success shows that the request went through the proxy.
            DarkDownloaderSettings.CurrentSettings.ProxyUri = String.Format("http://127.0.0.1:{0}/", _server.Port);
            string path = Destination("file.bin");

            Assert.Null(new DarkDownloader().Download("http://files.example.invalid/file.bin", path));
            Assert.Equal(_data, File.ReadAllBytes(path));
            Assert.Contains("GET http://files.example.invalid/file.bin HTTP/1.1", _server.RequestLines);
        }

        [Fact]
        public void FtpAndFileUrlsDownloadFromTheStart()
        {
            // The FTP-mode server serves the same bytes. The test then copies from a file URL onto
            // a 1000-byte partial destination and expects the whole source.
            using (LoopbackServer ftp = new LoopbackServer(true))
            {
                ftp.Files["/file.bin"] = _data;
                string path = Destination("ftp/file.bin");
                Assert.Null(new DarkDownloader().Download(ftp.Url("file.bin"), path));
                Assert.Equal(_data, File.ReadAllBytes(path));
            }

            string source = Destination("source.bin");
            File.WriteAllBytes(source, _data);
            string partial = Destination("copy.bin");
            File.WriteAllBytes(partial, _data.Take(1000).ToArray());
            Assert.Null(new DarkDownloader().Download(new Uri(source).AbsoluteUri, partial));
            Assert.Equal(_data, File.ReadAllBytes(partial));
        }

        [Fact]
        public void RefusalsAndFailuresReturnTheirMessages()
        {
            DarkDownloader downloader = new DarkDownloader();
            // A bare file name with no folder is refused with this message before any request is
            // made.
            Assert.Equal("Cannot create directory for download destination path", downloader.Download(_server.Url("file.bin"), "file.bin"));
            // The same downloader still works after a refusal.
            Assert.Null(downloader.Download(_server.Url("file.bin"), Destination("file.bin")));

            // The 404 also shows what DebugLogger writes to standard error.
            TextWriter error = Console.Error;
            StringWriter log = new StringWriter();
            // Standard error is captured for the 404 call and restored in finally, so a failed
            // assertion does not leave later output captured.
            Console.SetError(log);
            try
            {
                Assert.Equal("Exception has occured", downloader.Download(_server.Url("missing.bin"), Destination("missing.bin")));
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.True(downloader.Status.HasFailed);
            Assert.Equal("Failed download for missing.bin.", downloader.Status.Status);
            Assert.Contains("[LOG] Creating downloader data", log.ToString());
            Assert.Contains("[WARNING] Failed to get file size", log.ToString());
            // The pattern (.|\n)* spans the multi-line exception text to reach the 404 of the
            // wrapped cause.
            Assert.Matches(@"\[EXCEPTION\] DarkDownloader\.FailedCreateDownloadDataException(.|\n)*404", log.ToString());

            // A negative timeout is expected to make the download fail with the same generic
            // message.
            DarkDownloaderSettings.CurrentSettings.Timeout = -5;
            Assert.Equal("Exception has occured", downloader.Download(_server.Url("file.bin"), Destination("timeout.bin")));
            Assert.True(downloader.Status.HasFailed);
        }

        [Fact]
        public void LocalizationKeepsTheFirstTextAndFillsPlaceholdersByIndex()
        {
            // The second load of the same key is ignored, and the placeholders {1} {0} take the
            // arguments in reverse.
            DarkLocalization.DarkLocalization.Instance.LoadData(new[] { "[TEST-KEY]", "{1} before {0}" });
            DarkLocalization.DarkLocalization.Instance.LoadData(new[] { "[TEST-KEY]", "fallback" });

            Assert.Equal("b before a", DarkLocalization.DarkLocalization.Instance["TEST-KEY", "a", "b"]);
        }
    }
}
