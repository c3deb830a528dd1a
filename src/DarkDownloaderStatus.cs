/*
 * Tracks one download at a time as flags, paths, sizes and a localized status line. Download calls
 * BeforeBeginDownload, OnBeginDownload, OnDownloading on each chunk and OnEndDownload, in that
 * order, while OnCancel may be called at any point. IsCanceled is the request to stop, and
 * HasBeenCanceled is set once the loop has ended because of it.
 */
using System;
using System.IO;


namespace DarkDownloader
{
    public class DarkDownloaderStatus
    {
        /// <summary>
        /// _lastUpdate and _lastBytes mark the last speed sample; OnBeginDownload resets them.
        /// </summary>
        private DateTime _lastUpdate = DateTime.Now;
        private long _lastBytes;

        public bool IsDownloading { get; private set; }
        public bool HasBeenCanceled { get; private set; }
        public bool IsCanceled { get; private set; }
        public bool HasFailed { get; private set; }

        public string Status { get; private set; }
        /// <summary>
        /// A fraction from 0 to 1, set to 1 at every end, failed ones included.
        /// </summary>
        public float Progress { get; private set; }

        public string WebPath { get; private set; }
        public string DestinationPath { get; private set; }
        public string FileName { get; private set; }

        public float DownloadSpeed { get; private set; }
        public float DownloadedSize { get; private set; }
        public float TotalSize { get; private set; }

        public void BeforeBeginDownload(string webPath, string destinationPath)
        {
            IsDownloading = true;
            HasFailed = false;
            HasBeenCanceled = false;
            IsCanceled = false;

            Progress = 0;

            WebPath = webPath;
            DestinationPath = destinationPath;
            FileName = Path.GetFileName(destinationPath);
        }

        public void OnBeginDownload(bool isResuming, long webFileSize, long resumeFileSize, bool silent)
        {
            if (!silent)
            {
                // Entries alternate a bracketed key and a default text; the indexer fills {0}
                // path, {1} destination, {2} file name, {3} remote size and {4} resumed size.
                DarkLocalization.DarkLocalization.Instance.LoadData(new[]
                {
                    "[DARKDOWNLOADER-RESUME-STATUS]",
                    "Resuming download for {2}.",
                    "[DARKDOWNLOADER-START-STATUS]",
                    "Starting download for {2}.",
                });
                Status = DarkLocalization.DarkLocalization.Instance[isResuming ? "DARKDOWNLOADER-RESUME-STATUS" : "DARKDOWNLOADER-START-STATUS", WebPath, DestinationPath, FileName, webFileSize, resumeFileSize];
            }

            _lastUpdate = DateTime.Now;
            _lastBytes = 0;
        }

        public void OnDownloading(long currentByteAmount, long webByteAmount, bool silent)
        {
            DateTime now = DateTime.Now;
            TimeSpan part = now - _lastUpdate;
            // Values update at most once a second, so frequent calls cost little.
            if (part.TotalMilliseconds > 1000d)
            {
                long downloadPart = currentByteAmount - _lastBytes;

                // Speed is KiB per second over the interval since the last sample, e.g. 1048576
                // new bytes over 2 s gives 512; sizes are in MiB.
                DownloadSpeed = ((float)downloadPart / 1024) / ((float)part.TotalMilliseconds / 1000);
                DownloadedSize = (float)currentByteAmount / 1024 / 1024;
                TotalSize = (float)webByteAmount / 1024 / 1024;
                Progress = DownloadedSize / TotalSize;

                if (!silent)
                {
                    DarkLocalization.DarkLocalization.Instance.LoadData(new[]
                    {
                        "[DARKDOWNLOADER-DOWNLOADING-STATUS]",
                        "Downloading {2} {5} - {3} out of {4} @ {6}.",
                    });
                    // {5} is the percentage and {6} the speed, matching the template above.
                    Status = DarkLocalization.DarkLocalization.Instance[
                        "DARKDOWNLOADER-DOWNLOADING-STATUS", WebPath, DestinationPath, FileName,
                        DownloadedSize.ToString("0.0"), TotalSize.ToString("0.0"), (Progress * 100).ToString("0") + "%",
                        DownloadSpeed.ToString("0.0")];
                }

                _lastBytes = currentByteAmount;
                _lastUpdate = now;
            }
        }

        public void OnCancel()
        {
            // Only a flag; the download loop reads it on its next pass.
            IsCanceled = true;
        }

        public void OnEndDownload(bool hasFailed, bool hasBeenCanceled, bool silent)
        {
            // Clearing IsDownloading lets the next Download call start.
            IsDownloading = false;
            Progress = 1;
            HasFailed = hasFailed;
            HasBeenCanceled = hasBeenCanceled;

            if (!silent)
            {
                DarkLocalization.DarkLocalization.Instance.LoadData(new[]
                {
                    "[DARKDOWNLOADER-FAILED-STATUS]",
                    "Failed download for {2}.",
                    "[DARKDOWNLOADER-FINISHED-STATUS]",
                    "Finished download for {2}.",
                });
                // A failure and a cancel both pick the failed text.
                Status = DarkLocalization.DarkLocalization.Instance[HasFailed || HasBeenCanceled ? "DARKDOWNLOADER-FAILED-STATUS" : "DARKDOWNLOADER-FINISHED-STATUS", WebPath, DestinationPath, FileName];
            }
        }
    }
}
