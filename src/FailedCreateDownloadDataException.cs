/*
 * Three exception types each wrap an inner exception with a message naming the failing URL,
 * setting or paths; GetRequest and Create throw them, and Download catches them along with every
 * other exception.
 */
using System;

namespace DarkDownloader
{
    public class FailedWebRequestException : Exception
    {
        public FailedWebRequestException(string url, Exception innerException) : base("Failed web request for " + url, innerException)
        { }
    }

    /// <summary>
    /// Thrown for a rejected Timeout.
    /// </summary>
    public class InvalidSettingsException : Exception
    {
        public InvalidSettingsException(string invalidSetting, Exception innerException) : base("Invalid web downloader setting " + invalidSetting, innerException)
        { }
    }

    public class FailedCreateDownloadDataException : Exception
    {
        public FailedCreateDownloadDataException(string webPath, string destinationPath, Exception innerException) : base("Failed to create download data from " + webPath + " to " + destinationPath, innerException)
        { }
    }
}
