/*
 * Downloads one URL to a local file on the calling thread, resuming a partial file where the
 * server allows, and reports through Status. Download resets Status, prepares the directory, gets
 * the response and resume offset from DarkDownloaderData.Create, then copies the stream into the
 * file in a loop, optionally throttled. Cancel only raises a flag that the loop checks on each
 * pass. Download returns null on success and a message string on any failure.
 */
using System;
using System.IO;

namespace DarkDownloader
{
    public class DarkDownloader
    {
        private DarkDownloaderData _downloaderData;

        public readonly DarkDownloaderStatus Status;

        public DarkDownloader()
        {
            Status = new DarkDownloaderStatus();
        }

        public void Cancel()
        {
            Status.OnCancel();
        }

        public string Download(string webPath, string destinationPath, bool redownload = false, bool silent = false)
        {
            try
            {
                // A second call while one runs returns at once, without touching Status or the
                // file.
                if (Status.IsDownloading)
                {
                    return "Downloader is already working";
                }
                DarkLogger.DebugLogger.Instance.Log("Starting download " + webPath + " to " + destinationPath + (redownload ? "(redownloading)" : ""));
                Status.BeforeBeginDownload(webPath, destinationPath);

                // Deleting first means Create finds no partial file and fetches the whole file
                // from byte zero.
                if (redownload && File.Exists(destinationPath))
                {
                    DarkLogger.DebugLogger.Instance.Log("Deleting download destination file (in order do redownload)");
                    File.Delete(destinationPath);
                }
                // GetDirectoryName gives an empty string for a bare name such as "file.zip" and
                // null for a root path, so both are rejected.
                string destinationPathDirectory = Path.GetDirectoryName(destinationPath);
                if (!String.IsNullOrEmpty(destinationPathDirectory))
                {
                    DarkLogger.DebugLogger.Instance.Log("Creating download destination file directory");
                    Directory.CreateDirectory(destinationPathDirectory);
                }
                else
                {
                    // Ends the download as a failed one, so IsDownloading does not block the next.
                    Status.OnEndDownload(true, false, silent);
                    return "Cannot create directory for download destination path";
                }

                DarkLogger.DebugLogger.Instance.Log("Creating downloader data");
                _downloaderData = DarkDownloaderData.Create(webPath, destinationPath);
                // The download counts as resumed only when Create kept part of an existing file.
                Status.OnBeginDownload(_downloaderData.InitFileSize > 0, _downloaderData.WebFileSize, _downloaderData.InitFileSize, silent);

                using (DarkDownloaderData downloaderData = _downloaderData)
                {
                    // With throttling on, the buffer holds one second's worth of bytes, e.g. a
                    // limit of 50000 gives a 50000-byte buffer; otherwise it matches
                    // ReceiveBufferSize.
                    byte[] data = new byte[DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond > 0 ? DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond : DarkDownloaderSettings.CurrentSettings.ReceiveBufferSize];

                    long currentByteAmount = _downloaderData.InitFileSize;
                    // Appending keeps the partial file that Create left for resuming; when Create
                    // deleted it, the file is created anew.
                    using (Stream fs = new FileStream(destinationPath,
                        File.Exists(destinationPath) ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.ReadWrite))
                    {
                        do
                        {
                            // Ending here sets HasBeenCanceled, which is what makes the loop
                            // condition stop.
                            if (Status.IsCanceled)
                            {
                                Status.OnEndDownload(false, true, silent);
                            }
                            else
                            {
                                DateTime beforeWrite = DateTime.Now;

                                // Settings are read on each pass, so a limit changed mid-download
                                // resizes the buffer before the next read.
                                if (DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond > 0 &&
                                    data.Length != DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond)
                                    Array.Resize(ref data, DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond);

                                int receivedByteAmount = _downloaderData.DownloadStream.Read(data, 0, data.Length);
                                // Zero means the stream is finished; with Stream.Null, used when
                                // the file is already complete, the first read ends the loop.
                                if (receivedByteAmount <= 0)
                                    break;

                                currentByteAmount += receivedByteAmount;
                                fs.Write(data, 0, receivedByteAmount);

                                if (DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond > 0)
                                {
                                    int byteLimit = DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond;
                                    // Busy-waits until this chunk's rate is within the limit:
                                    // 50000 bytes read in 0.2 s is 250000 per second, so it waits
                                    // until about 1 s has passed.
                                    while (receivedByteAmount / ((DateTime.Now - beforeWrite).TotalMilliseconds / 1000d) > byteLimit)
                                    {
                                        System.Threading.Thread.Sleep(0);
                                    }
                                }

                                if (_downloaderData.IsProgressKnown)
                                {
                                    Status.OnDownloading(currentByteAmount, _downloaderData.WebFileSize, silent);
                                }
                            }
                            System.Threading.Thread.Sleep(0);
                        } while (!Status.HasFailed && !Status.HasBeenCanceled);
                        fs.Close();
                    }
                }
                if (Status.HasFailed)
                {
                    return "Unknown downloader error";
                }
                if (Status.HasBeenCanceled)
                {
                    return "Download has been canceled";
                }

                Status.OnEndDownload(false, false, silent);
                DarkLogger.DebugLogger.Instance.Log("Successfuly downloaded file");

                return null;
            }
            catch (Exception ex)
            {
                DarkLogger.DebugLogger.Instance.Exception(ex);
                // silent is false here, so the failure text is set even for silent downloads.
                Status.OnEndDownload(true, false, false);
                return "Exception has occured";
            }
        }
    }
}
