/*
 * Opens the web response for a download and works out where it should start. Create first asks for
 * the remote size with a separate request, then opens the real response, checks it, and compares
 * the size with any existing local file to keep, resume or delete that file. Download then reads
 * DownloadStream and disposes the object to close the response. Every request is built by
 * GetRequest from the shared settings.
 */
using System;
using System.IO;
using System.Net;

namespace DarkDownloader
{
    internal class DarkDownloaderData : IDisposable
    {
        private WebResponse _response;
        private Stream _stream;

        public long InitFileSize { get; private set; }
        public long WebFileSize { get; private set; }

        /// <summary>
        /// The size is -1 when the length could not be read, so both progress and resuming need a
        /// size of zero or more.
        /// </summary>
        public bool IsProgressKnown
        {
            get
            {
                return WebFileSize > -1;
            }
        }

        public Stream DownloadStream
        {
            get
            {
                // When the local file already has every byte, Stream.Null makes the first read
                // return zero; otherwise the response stream is fetched once and cached.
                return InitFileSize == WebFileSize ? Stream.Null : (_stream ?? (_stream = _response.GetResponseStream()));
            }
        }

        private DarkDownloaderData()
        {
        }

        /// <summary>
        /// Throws for an HTTP 404 or an FTP connection-closed status; other statuses and other
        /// response types pass.
        /// </summary>
        private static void ValidateResponse(WebResponse response, string url)
        {
            var webResponse = response as HttpWebResponse;
            if (webResponse != null)
            {
                if (webResponse.StatusCode == HttpStatusCode.NotFound)
                    throw new ArgumentException(String.Format("Could not download \"{0}\" - a web page was returned from the web server.", url));

                return;
            }

            var ftpResponse = response as FtpWebResponse;
            if (ftpResponse != null)
            {
                if (ftpResponse.StatusCode == FtpStatusCode.ConnectionClosed)
                    throw new ArgumentException(String.Format("Could not download \"{0}\" - FTP server closed the connection.", url));
            }
        }
        private static long GetFileSize(string url)
        {
            try
            {
                long value;
                // A full response is opened only to read its ContentLength, which is -1 when the
                // server sends no length.
                using (WebResponse response = GetRequest(url).GetResponse())
                {
                    value = response.ContentLength;
                    response.Close();
                }
                return value;
            }
            catch (Exception ex)
            {
                // Any failure is logged and turned into -1, so the download goes on without
                // progress or resuming.
                DarkLogger.DebugLogger.Instance.Exception(ex);
                DarkLogger.DebugLogger.Instance.Warning("Failed to get file size for " + url);
            }
            return -1;
        }
        private static WebRequest GetRequest(string url)
        {
            try
            {
                WebRequest request = WebRequest.Create(url);

                request.AuthenticationLevel = DarkDownloaderSettings.CurrentSettings.AuthenticationLevel;
                try
                {
                    // The Timeout setter rejects values below -1; the wrapper thrown here ends up
                    // as the inner exception of the FailedWebRequestException thrown below.
                    request.Timeout = DarkDownloaderSettings.CurrentSettings.Timeout;
                }
                catch (Exception ex)
                {
                    throw new InvalidSettingsException("Timeout", ex);
                }

                // FtpWebRequest refuses the default credentials; it logs in as anonymous or as
                // the user written in the URL.
                if (!(request is FtpWebRequest))
                {
                    request.Credentials = CredentialCache.DefaultCredentials;
                }

                // The ServicePoint settings below apply to the service point shared by requests to
                // that host, so they affect other requests to it as well.
                if (request is HttpWebRequest)
                {
                    if (DarkDownloaderSettings.CurrentSettings.UseProxy)
                    {
                        // An empty or malformed ProxyUri makes the Uri constructor throw, so the
                        // request fails when UseProxy is on.
                        request.Proxy = new WebProxy(new Uri(DarkDownloaderSettings.CurrentSettings.ProxyUri));
                    }

                    ((HttpWebRequest)request).KeepAlive = DarkDownloaderSettings.CurrentSettings.KeepAlive;
                    ((HttpWebRequest)request).ServicePoint.UseNagleAlgorithm = DarkDownloaderSettings.CurrentSettings.UseNagleAlgorithm;
                    ((HttpWebRequest)request).ServicePoint.Expect100Continue = DarkDownloaderSettings.CurrentSettings.Expect100Continue;
                    // A value the setter rejects is ignored and the request keeps its default, so
                    // one bad setting does not stop the download.
                    try
                    {
                        ((HttpWebRequest)request).ProtocolVersion = DarkDownloaderSettings.CurrentSettings.ProtocolVersion;
                    }
                    catch
                    {
                    }
                    try
                    {
                        ((HttpWebRequest)request).ServicePoint.ConnectionLeaseTimeout = DarkDownloaderSettings.CurrentSettings.ConnectionLeaseTimeout;
                    }
                    catch
                    {
                    }
                    try
                    {
                        ((HttpWebRequest)request).ServicePoint.ConnectionLimit = DarkDownloaderSettings.CurrentSettings.ConnectionLimit;
                    }
                    catch
                    {
                    }
                    try
                    {
                        ((HttpWebRequest)request).ServicePoint.MaxIdleTime = DarkDownloaderSettings.CurrentSettings.MaxIdleTime;
                    }
                    catch
                    {
                    }
                    try
                    {
                        ((HttpWebRequest)request).ServicePoint.ReceiveBufferSize = DarkDownloaderSettings.CurrentSettings.ReceiveBufferSize;
                    }
                    catch
                    {
                    }
                }
                return request;
            }
            catch (Exception ex)
            {
                throw new FailedWebRequestException(url, ex);
            }
        }

        public void Dispose()
        {
            _response.Close();
        }

        public static DarkDownloaderData Create(string webPath, string destinationPath)
        {
            // The size is fetched before the real request so the checks below can compare it with
            // the local file.
            DarkDownloaderData data = new DarkDownloaderData
            {
                WebFileSize = GetFileSize(webPath)
            };

            try
            {
                WebRequest request = GetRequest(webPath);
                data._response = request.GetResponse();
                ValidateResponse(data._response, webPath);
                // Without a known size a partial file cannot be checked, so it is removed and the
                // download starts over.
                if (!data.IsProgressKnown && File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }
                if (data.IsProgressKnown && File.Exists(destinationPath))
                {
                    if (data._response is HttpWebResponse)
                    {
                        // Equal lengths leave InitFileSize equal to WebFileSize, which
                        // DownloadStream treats as already complete.
                        data.InitFileSize = new FileInfo(destinationPath).Length;
                        // A local file longer than the remote one cannot be a prefix of it, so it
                        // is dropped.
                        if (data.InitFileSize > data.WebFileSize)
                        {
                            File.Delete(destinationPath);
                            data.InitFileSize = 0;
                        }
                        else if (data.InitFileSize < data.WebFileSize)
                        {
                            // For a shorter file, the first response is closed and a new request
                            // asks for bytes from the local length on, e.g. 400 of 1000 kept asks
                            // for the last 600.
                            data._response.Close();

                            request = GetRequest(webPath);
                            ((HttpWebRequest)request).AddRange(data.InitFileSize);
                            data._response = request.GetResponse();

                            // A server that ignores the range answers with the whole file, so the
                            // partial file is removed and InitFileSize goes back to zero to match.
                            if (((HttpWebResponse)data._response).StatusCode != HttpStatusCode.PartialContent)
                            {
                                File.Delete(destinationPath);
                                data.InitFileSize = 0;
                            }
                        }
                    }
                    else
                    {
                        // Only HTTP responses are resumed; for FTP and others the local file is
                        // discarded.
                        File.Delete(destinationPath);
                    }
                }
                return data;
            }
            catch (Exception ex)
            {
                // Every failure, including those from GetRequest and ValidateResponse, reaches the
                // caller as this one type.
                throw new FailedCreateDownloadDataException(webPath, destinationPath, ex);
            }
        }
    }
}
