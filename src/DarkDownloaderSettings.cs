/*
 * Holds the network and throttling options used by the downloader; CurrentSettings is one
 * process-wide instance created with defaults on first read. The downloader reads its fields on
 * each request and each read pass, so changes apply to the next ones.
 */
using System;
using System.Net;
using System.Net.Security;

namespace DarkDownloader
{
    [Serializable]
    public class DarkDownloaderSettings
    {
        private static DarkDownloaderSettings _currentSettings;

        public static DarkDownloaderSettings CurrentSettings
        {
            get
            {
                // Assigning null makes the next read create fresh defaults.
                return _currentSettings ?? (_currentSettings = new DarkDownloaderSettings());
            }
            set
            {
                _currentSettings = value;
            }
        }

        public bool UseProxy;
        public string ProxyUri;
        /// <summary>
        /// Zero or less turns throttling off; a positive value is both the byte limit per second
        /// and the read buffer size.
        /// </summary>
        public int MaximumBytesPerSecond;
        public int DownloadBlockSize;

        public AuthenticationLevel AuthenticationLevel;
        public int Timeout;

        public bool KeepAlive;

        public Version ProtocolVersion;
        public int ConnectionLeaseTimeout;
        public int ConnectionLimit;
        public bool Expect100Continue;
        public int MaxIdleTime;
        public int ReceiveBufferSize;
        public bool UseNagleAlgorithm;

        public DarkDownloaderSettings()
        {
            UseProxy = false;
            ProxyUri = "";
            MaximumBytesPerSecond = 0;
            DownloadBlockSize = 5000;

            AuthenticationLevel = AuthenticationLevel.MutualAuthRequested;
            Timeout = 100000; // ms

            KeepAlive = true;

            ProtocolVersion = HttpVersion.Version11;
            // -1 leaves connections with no lease limit.
            ConnectionLeaseTimeout = -1; // ms
            ConnectionLimit = ServicePointManager.DefaultConnectionLimit;
            Expect100Continue = true;
            MaxIdleTime = ServicePointManager.MaxServicePointIdleTime;
            ReceiveBufferSize = 8192; // b
            UseNagleAlgorithm = true;
        }
    }
}
