/*
 * Downloads one URL to a destination path from the command line. The download runs on a worker
 * thread, while the main thread polls the downloader's Status text every 100 ms and prints each
 * new value. An optional third argument sets the process-wide byte-rate cap before the downloader
 * is created. Ctrl+C becomes a Cancel call, so the process is not killed. The exit code is 0 on
 * success, 1 when Download returns a message, and 2 on bad usage.
 */
using System;
using System.Threading;

namespace DarkDownloader.Examples
{
    /// <summary>
    /// dotnet run --project examples/Download -- URL DESTINATION [BYTES_PER_SECOND]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Download URL DESTINATION [BYTES_PER_SECOND]");
                return 2;
            }
            if (args.Length > 2)
            {
                // Int32.Parse throws on text that is not a whole number, so a bad rate ends the
                // program before any download starts.
                DarkDownloaderSettings.CurrentSettings.MaximumBytesPerSecond = Int32.Parse(args[2]);
            }

            DarkDownloader downloader = new DarkDownloader();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Lets Download end on its own with its cancel message.
                e.Cancel = true;
                downloader.Cancel();
            };

            string result = null;
            // Result is written on the worker thread and read only after Join has returned true.
            Thread worker = new Thread(() => result = downloader.Download(args[0], args[1]));
            worker.Start();

            string lastStatus = null;
            do
            {
                string status = downloader.Status.Status;
                if (status != null && status != lastStatus)
                {
                    Console.WriteLine(status);
                    lastStatus = status;
                }
            } while (!worker.Join(100));

            // The status can change between the last poll and the end of the worker, so the final
            // text is printed once more if it is new.
            if (downloader.Status.Status != lastStatus)
            {
                Console.WriteLine(downloader.Status.Status);
            }
            Console.WriteLine(result ?? String.Format("Downloaded {0} to {1}.", args[0], args[1]));
            // Download returns null on success and a message otherwise.
            return result == null ? 0 : 1;
        }
    }
}
