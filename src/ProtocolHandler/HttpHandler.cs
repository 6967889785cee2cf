using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Mime;
using DraneRia.Core;
using DraneRia.Data;
using DraneRia.FileHandler;

namespace DraneRia.ProtocolHandler
{
    /// <summary>
    /// Downloads one item over HTTP: a HEAD request for metadata, then a GET that is ranged when
    /// the server accepts byte ranges, repeated after WebExceptions.
    /// </summary>
    public class HttpHandler
    {
        static readonly object _increaseConnectionLimitMonitor = new object();


        readonly Semaphore _parallelDownloadsLock;

        readonly HttpHandlerSettings _settings = HttpHandlerSettings.Instance;

        public HttpHandler()
        {
            // Initial and maximum count are both MaxParallelDownloads, so at most that many
            // downloads hold a slot at once. The name makes the semaphore system-wide: every
            // handler and process using the same name shares one count, and the first creator
            // fixes it.
            _parallelDownloadsLock = new Semaphore(_settings.MaxParallelDownloads, _settings.MaxParallelDownloads, "ParallelDownloads");
        }

        /// <summary>
        /// Changes the connection limit of the ServicePoint shared by all requests to this host.
        /// The lock keeps the read-add-write step atomic across threads. The result never goes
        /// below 2, e.g. limit 2 plus -1 gives 1, stored as 2.
        /// </summary>
        static void AddToConnectionLimit(Uri uri, int numConnections)
        {
            // wir wollen immer pro Datei min. 2 Verbindungen

            lock (_increaseConnectionLimitMonitor)
            {
                var servicePoint = ServicePointManager.FindServicePoint(uri);

                int newConnectionLimit = servicePoint.ConnectionLimit + numConnections;
                servicePoint.ConnectionLimit = Math.Max(2, newConnectionLimit);
            }
        }

        /// <summary>
        /// Compares only lengths: the HEAD Content-Length against the ContentSize stored in state.
        /// </summary>
        bool IsSameFile(DownloadItemState state, HttpWebResponse response)
        {
            if (state.ContentSize == response.ContentLength)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Downloads the specified url to file destination.
        /// </summary>
        /// <param name="downloadData">object with all download data.</param>
        /// <param name="state">Sends events with the current download state.</param>
        /// <param name="cancelToken">Cancels the download process.</param>
        public void Download(DownloadItemData downloadData, DownloadItemState state, CancellationToken cancelToken)
        {
            state.State = DownloadState.Connecting;
            int errorCounter = 0;
            HttpWebResponse response = null;
            do
            {
                // Raised on every pass, as the finally below lowers it on every pass.
                AddToConnectionLimit(downloadData.DownloadLocation, 1);
                try
                {
                    // The slot is taken inside the retry loop and released in the finally below,
                    // before the catch sleeps, so a download waiting to retry does not hold a
                    // slot.
                    _parallelDownloadsLock.WaitOne();

                    try
                    {
                        response = CreateResponseAndSyncStateAndDownloadFileHandler(downloadData, state);

                        // lets jump out of the loop, because file is already finished
                        if (state.State == DownloadState.Finished)
                        {
                            // Leaving here still runs both finally blocks, so the slot is
                            // released.
                            break;
                        }

                        // at this point we are connected
                        // start to download the file
                        DownloadFile(response, state, downloadData.GetFileHandler(), cancelToken);

                        // Reached after a full read pass; the state itself is set inside
                        // DownloadFile.
                        state.LastError = WebExceptionStatus.Success;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        _parallelDownloadsLock.Release();
                    }
                }
                catch (WebException webEx)
                {
                    // when cancelled the state becomes Stopped
                    state.State = cancelToken.IsCancellationRequested ? DownloadState.Stopped : DownloadState.Error;
                    state.LastError = webEx.Status;
                    errorCounter++;

                    // wait some time (2 Sec)
                    Thread.Sleep(_settings.TimeoutBetweenErrors);
                }
                catch (FileNotFoundException)
                {
                    // 404 not found
                    state.LastError = WebExceptionStatus.UnknownError;
                    break;
                }
                catch (Exception)
                {
                    state.LastError = WebExceptionStatus.UnknownError;
                    state.State = DownloadState.Error;
                    break;
                }
                finally
                {
                    if (response != null)
                    {
                        response.Close();
                    }
                    AddToConnectionLimit(downloadData.DownloadLocation, -1);
                }

                // MaxErrors of -1 means no limit. Only WebExceptions are counted; a short stream
                // that ends with state Error also repeats the loop without counting.
                if (_settings.MaxErrors != -1)
                {
                    if (errorCounter >= _settings.MaxErrors)
                    {
                        break;
                    }
                }

            } while (state.State == DownloadState.Error);
        }

        /// <summary>
        /// Gets the filename from HTTP response header.
        /// </summary>
        /// <param name="response">The HTTP WebResponse.</param>
        /// <returns>Filename if specified, otherwise empty.</returns>
        static string GetFileNameFromHeader(WebResponse response)
        {
            // Content-Disposition wins; a malformed value is ignored and the Location header is
            // tried. With no Content-Disposition header at all, null is returned and Location is
            // not consulted.
            string fileName = null;

            try
            {
                var contentDispositionHeaderValue = response.Headers["Content-Disposition"];
                if (contentDispositionHeaderValue == null)
                {
                    return null;
                }

                var contentDisposition = new ContentDisposition(contentDispositionHeaderValue);
                fileName = contentDisposition.FileName;
            }
            catch (FormatException)
            {
            }

            if (!String.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            try
            {
                fileName = Path.GetFileName(response.Headers["Location"]);
            }
            catch (ArgumentException)
            {
            }

            return fileName;
        }


        /// <summary>
        /// Creates the HTTP response.
        /// </summary>
        /// <param name="downloadData">The download data.</param>
        /// <param name="state">The state.</param>
        /// <returns></returns>
        /// <exception cref="System.IO.FileNotFoundException">If the host returns a 404 HTTP-Error.</exception>
        HttpWebResponse CreateResponseAndSyncStateAndDownloadFileHandler(DownloadItemData downloadData, DownloadItemState state, bool isHtmlResponseValid = false)
        {
            // Returns null when the file is already complete on disk, otherwise an open GET
            // response the caller must close.
            state.State = DownloadState.Connecting;

            // Define HEAD request to get some information about the file
            var infoWebRequest = _settings.CreateInfoWebRequest(downloadData.DownloadLocation);


            // Get head-response
            var infoWebResponse = (HttpWebResponse)infoWebRequest.GetResponse();

            // Remember if file is resumable
            state.Resumable = string.Compare(infoWebResponse.Headers["Accept-Ranges"], "bytes", StringComparison.OrdinalIgnoreCase) == 0;


            if (downloadData.IsAutomaticFileName)
            {
                string newFileName = GetFileNameFromHeader(infoWebResponse);
                if (!String.IsNullOrWhiteSpace(newFileName))
                {
                    // Deletes the files of the old name and creates a new handler, so it must run
                    // before GetFileHandler below.
                    downloadData.UpdateFileName(newFileName);
                }
            }

            // Check what is already downloaded...

            DownloadFileHandler downloadFileHandler = downloadData.GetFileHandler();

            // Sync
            state.DownloadedBytes = downloadFileHandler.GetAlreadyDownloadedSize();
            // ... lets check if file exists
            if (downloadFileHandler.IsAlreadyStarted())
            {
                if (IsSameFile(state, infoWebResponse))
                {
                    if (downloadFileHandler.IsFinished(state))
                    {
                        state.State = DownloadState.Finished;
                        // Sync
                        state.DownloadedBytes = downloadFileHandler.FileSize;
                        infoWebResponse.Close();
                        return null;
                    }
                }
                else
                {
                    // A different size means different content: the partial data is discarded and
                    // counting restarts from zero.
                    downloadFileHandler.ResetFile();
                    // Sync
                    state.DownloadedBytes = downloadFileHandler.GetAlreadyDownloadedSize();
                }
            }

            // Set content size
            // (only now, as IsSameFile compares the new size with the one stored in state)
            state.ContentSize = infoWebResponse.ContentLength;

            // close and abort unused connection
            
            infoWebResponse.Close();
            // The HEAD connection is released before the GET so it does not take an extra
            // connection.
            infoWebRequest.Abort();
            // ...we need a new connection with new property informations

            // Create a new HTTP request
            var webRequest = _settings.CreateWebRequest(downloadData.DownloadLocation);
            // ...and if the file-server supports range-request we do it
            if (state.Resumable)
            {
                // Requests from the stored offset to the end, e.g. 5000 bytes on disk gives
                // "Range: bytes=5000-".
                webRequest.AddRange(state.DownloadedBytes);

                try
                {
                    // only ranged http request can throw
                    infoWebResponse = (HttpWebResponse)webRequest.GetResponse();
                }
                catch (WebException rangeRequestEx)
                {
                    var rangeErrorResponse = rangeRequestEx.Response as HttpWebResponse;
                    // 416 with data already stored means everything is on disk, so the file is
                    // finalised without a transfer; with nothing stored the exception is rethrown.
                    if (rangeErrorResponse != null && rangeErrorResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        // this is because the file is already on the 
                        // system and full loaded
                        if (state.DownloadedBytes > 0)
                        {
                            FinishDownload(downloadFileHandler, state);
                            webRequest.Abort();
                            rangeErrorResponse.Close();
                            return null;
                        }

                    }
                    rangeErrorResponse?.Close();
                    throw;
                }
            }
            else
            {
                // Without range support any partial data is thrown away, the whole file is fetched
                // and a longer read timeout applies.
                downloadFileHandler.ResetFile();
                state.DownloadedBytes = 0;
                webRequest.ReadWriteTimeout = _settings.TimeoutOnNonResumable;
                infoWebResponse = (HttpWebResponse)webRequest.GetResponse();
            }


            // && binds tighter than ||: a 404 always counts as not found, while HTML content
            // counts only when isHtmlResponseValid is false.
            if (!isHtmlResponseValid && infoWebResponse.ContentType.Contains("text/html") || infoWebResponse.StatusCode == HttpStatusCode.NotFound)
            {
                state.State = DownloadState.NotFound;
                infoWebResponse.Close();
                webRequest.Abort();
                throw new FileNotFoundException();
            }

            return infoWebResponse;
        }

        /// <summary>
        /// Finishing stays visible while the part file replaces the destination.
        /// </summary>
        void FinishDownload(DownloadFileHandler downloadFileHandler, DownloadItemState state)
        {
            state.State = DownloadState.Finishing;
            downloadFileHandler.FinishDownloadFile();
            state.State = DownloadState.Finished;
        }

        /// <summary>
        /// The writer is disposed at the end of the using block before FinishDownload runs, because
        /// FinishDownloadFile throws while the writer is open.
        /// </summary>
        void DownloadFile(HttpWebResponse response, DownloadItemState state, DownloadFileHandler downloadFileHandler, CancellationToken cancelToken)
        {
            using (Stream stream = response.GetResponseStream())
            {
                int bytesReceived = -1; // Number of bytes received with each read iteration from the server

                byte[] downBuffer = new byte[_settings.BufferSize]; // data buffer


                using (DownloadFileWriter downloadFileWriter = downloadFileHandler.CreateFileWriter())
                {
                    state.State = DownloadState.Downloading;
                    while ((bytesReceived = stream.Read(downBuffer, 0, downBuffer.Length)) > 0)
                    {
                        // Checked after each read, so the buffer just read is not written;
                        // returning disposes the writer.
                        if (cancelToken.IsCancellationRequested)
                        {
                            state.State = DownloadState.Stopped;
                            return;
                        }

                        // store data in file
                        downloadFileWriter.Write(downBuffer, bytesReceived);
                        // Sync State
                        try
                        {
                            state.DownloadedBytes += bytesReceived;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                // Complete when the byte count reaches ContentSize, or when the stream ended and
                // the size is unknown (-1) or zero.
                if (state.DownloadedBytes >= state.ContentSize || (bytesReceived == 0 && state.ContentSize <= 0))
                {
                    FinishDownload(downloadFileHandler, state);
                }
                else
                {
                    // Error makes Download run the loop again.
                    state.State = cancelToken.IsCancellationRequested ? DownloadState.Stopped : DownloadState.Error;
                }
            }
        }
    }
}
