/*
 * Downloads the update zip from the server root URL into isolated storage, then verifies and
 * unzips it, reporting each stage to a WLDirectUpdateListener. start checks free space and decides
 * between a fresh download and resuming the partial file through an HTTP Range header, keyed on
 * the stored checksum. The WebClient's open-read callback hands the response stream to a
 * BackgroundWorker, which copies it in 8 KB chunks and reports progress. The worker's completion
 * handler then checks the byte count, verifies integrity, unzips and deletes the zip. A non-null
 * _wClient or a busy worker marks a download in progress, and stop clears _wClient to end the copy
 * early.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.IO.IsolatedStorage;
using System.ComponentModel;
using System.Diagnostics;

using IBM.Fenmeto.DirectUpdate;

namespace IBM.Fenmeto.DirectUpdate
{
    public class WLDirectUpdateManager
    {
        /// <summary>
        /// Created by the static initializer; getInstance always returns this one object, so every
        /// caller shares its client, worker and file.
        /// </summary>
        private static WLDirectUpdateManager instance = new WLDirectUpdateManager();
        /// <summary>
        /// Chunk size for each read from the response stream: 8192 bytes.
        /// </summary>
        private static int WP8_BUFFER_8K = 8 * 1024;
        /// <summary>
        /// Chunks copied between progress reports; see the trace in the copy loop.
        /// </summary>
        private static int progressBarUpdateRate = 10;
        /// <summary>
        /// One fixed file name is used for writing, for measuring a partial download, for integrity
        /// checking and for deletion.
        /// </summary>
        private static string DOWNLOADED_ZIP_FILE_NAME = "assets.zip";
        private WLMessages messages = WLMessages.getInstance();

        /// <summary>
        /// Non-null only while a download owns the network request; isDownloaderStarted and the
        /// copy loop both test it.
        /// </summary>
        private WebClient _wClient;
        private System.IO.IsolatedStorage.IsolatedStorageFile isoStore;
        /// <summary>
        /// One worker is reused across downloads; handlers are attached per download and detached
        /// when it completes.
        /// </summary>
        private BackgroundWorker bgWorker;
        
        public WLDirectUpdateManager()
        {
            isoStore = IsolatedStorageFile.GetUserStoreForApplication();

            bgWorker = new BackgroundWorker();
            bgWorker.WorkerReportsProgress = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static WLDirectUpdateManager getInstance()
        {
            return instance;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void start(string relativeUrl, long checkSum, long packedSize, long unPackedSize, WLDirectUpdateListener listener)
        {
            // A null listener is only logged; nothing is reported anywhere.
            if (listener == null)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.LISTENER_NULL"));
                return;
            }

            if (isDownloaderStarted())
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.ALREADY_STARTED"));
                // The failures checked here are reported through onFinish alone; onStart is not
                // called for them.
                listener.onFinish(WLDirectUpdateStatus.FAILURE_ALREADY_IN_PROGRESS);
                return;
            }

            if (!isHasEnoughSpaceOnDevice(packedSize, unPackedSize))
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.NOT_ENOUGH_SPACE"));
                listener.onFinish(WLDirectUpdateStatus.FAILURE_NOT_ENOUGH_SPACE);
                return;
            }
            // The URL is the configured root URL joined with the relative path by a single slash.
            string fileURL = WLConfig.getWLConfig().getRootURL() + "/" + relativeUrl;
            WLUtils.LOG("download URL is " + WLConfig.getWLConfig().getRootURL() + "/" + relativeUrl);
            _wClient = new System.Net.WebClient();

            // This call also stores the new checksum when it chooses a fresh start, so a later
            // start with the same checksum resumes.
            bool startFresh = isStartFreshDownload(checkSum);
            long bytesAlreadyAvailable = 0;
            WLUtils.LOG("startFresh " + startFresh);
            if (startFresh)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.START_FRESH"));
                try
                {
                    // Removes any leftover partial zip from another checksum; a failed delete is
                    // logged and the download continues.
                    isoStore.DeleteFile(DOWNLOADED_ZIP_FILE_NAME);
                }
                catch (IsolatedStorageException ex)
                {
                    Debugger.Log(0, null, messages.getMessage("WLDirectUpdate.DELETE_ZIP") + " Fresh download");
                    WLUtils.LOG(messages.getMessage("WLDirectUpdate.DELETE_ZIP"), ex);
                }
            }
            else
            {
                bytesAlreadyAvailable = checkAndReturnPartialDwnldInfo();
                if (bytesAlreadyAvailable != 0)
                {
                        WLUtils.LOG("bytes already available " + bytesAlreadyAvailable);
                        // Asks only for the missing tail, e.g. a 4096-byte partial file sends
                        // "bytes=4096-". An empty or unreadable file sends no Range header and is
                        // appended to from its current end.
                        _wClient.Headers[HttpRequestHeader.Range] = "bytes=" + bytesAlreadyAvailable + "-";
                    }
 
            }

            CookieCollection cookies = WLCookieManager.cookieContainer.GetCookies(new Uri(WLConfig.getWLConfig().getAppURL()));
            String cookie = "";
            foreach (Cookie c in cookies)
            {
                // Joins every cookie for the app URL as "name=value;" pairs, e.g. "a=1;b=2;". The
                // header is set only when at least one cookie exists.
                cookie += c.Name + "=" + c.Value + ";";
            }
            if (cookie.Length > 0)
            {
                _wClient.Headers[HttpRequestHeader.Cookie] = cookie;
            }
            // onStart is sent before the destination file is opened, so a file that cannot be
            // opened produces onStart followed by a FAILURE_DOWNLOADING finish.
            listener.onStart(packedSize);
            _wClient.OpenReadCompleted += new OpenReadCompletedEventHandler(_wclient_OpenReadCompleted);

            // Append mode lets a resumed download continue the partial file; the stream is owned
            // by WebRequestInfo and closed by the completion handlers. A file that cannot be
            // opened ends the download.
            IsolatedStorageFileStream isostreamDestination;
            try
            {
                isostreamDestination = new IsolatedStorageFileStream(DOWNLOADED_ZIP_FILE_NAME, FileMode.Append, isoStore);
            }
            catch (IsolatedStorageException ex)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.READING_ZIP_FAILED"), ex);
                _wClient = null;
                listener.onFinish(WLDirectUpdateStatus.FAILURE_DOWNLOADING);
                return;
            }
            Uri url = new Uri(fileURL);
            //download using this method 
            //once download is complete use _wClient.OpenReadCompleted method call back to save 
            WebRequestInfo wReqInfo = new WebRequestInfo() { ReadSourceStream = null, WriteDestinationStream = isostreamDestination, BytesRead = bytesAlreadyAvailable, PrevBytesRead = bytesAlreadyAvailable, Listener = listener, ChecksumValue = checkSum, PackedSz = packedSize };
            // wReqInfo travels as the user state and comes back in e.UserState in the completion
            // handler. BytesRead and PrevBytesRead both start at the resumed size.
            _wClient.OpenReadAsync(url, wReqInfo);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void stop()
        {
            if (_wClient == null)
            {
                return;
            }
            // Cancellation completes through _wclient_OpenReadCompleted with Cancelled set, or,
            // once the file is being read, through _bgWorker_RunWorkerCompleted; both close the
            // file and report CANCELLED. Until the worker has ended, a start is refused.
            _wClient.CancelAsync();
            _wClient = null;
        }

        private void _wclient_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            WebRequestInfo wReqInfo = e.UserState as WebRequestInfo;
            if (e.Cancelled)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.DOWNLOAD_CANCELLED") + e.Error);
                // Only this download's client is cleared; after stop() a new start may own _wClient.
                if (_wClient == sender) _wClient = null;
                wReqInfo.WriteDestinationStream.Close();
                wReqInfo.Listener.onFinish(WLDirectUpdateStatus.CANCELLED);
                return;
            }

            if (e.Error != null)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.DOWNLOAD_ERROR"));
                if (_wClient == sender) _wClient = null;
                wReqInfo.WriteDestinationStream.Close();
                wReqInfo.Listener.onFinish(WLDirectUpdateStatus.FAILURE_NETWORK_PROBLEM);
                return;
            }

            // The response stream is handed to the worker, which copies it and later closes it.
            wReqInfo.ReadSourceStream = e.Result;

            // The handlers are detached again in _bgWorker_RunWorkerCompleted, so each download
            // attaches them exactly once.
            bgWorker.DoWork += new DoWorkEventHandler(_bgWorker_DoWork);
            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);
            bgWorker.ProgressChanged += new ProgressChangedEventHandler(_bgWorker_ProgressChanged);

            bgWorker.RunWorkerAsync(wReqInfo);
        }

        private void _bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            WLUtils.LOG(messages.getMessage("WLDirectUpdate.DOWNLD_STARTED"));
            int recvdBytes = 0;
            byte[] scratchBuf = new byte[WP8_BUFFER_8K];
            WebRequestInfo wReqInfo = e.Argument as WebRequestInfo;

            long wholeFileSize = wReqInfo.PackedSz;
            Int32 _bytesRead = 0;
            int progressBarCount = 0;
            object[] TaskArguments = new object[3];

            int percentage = 0;
            // A resumed download first reports its starting position, so progress begins at the
            // resumed offset rather than at zero.
            if (wReqInfo.PrevBytesRead != 0)
            {
                {
                    percentage = 0;
                    TaskArguments[0] = wReqInfo.PrevBytesRead;
                    TaskArguments[1] = wholeFileSize;
                    TaskArguments[2] = wReqInfo.Listener;
                    bgWorker.ReportProgress(percentage, TaskArguments);
                }

            }

            // stop() clears _wClient; reading then ends, leaving the bytes so far on disk. So does a
            // failed read or write, which leaves the file short.
            try
            {
                // The loop ends when Read returns 0 at end of stream, or when stop() has set
                // _wClient to null.
                while (_wClient != null && (_bytesRead = wReqInfo.ReadSourceStream.Read(scratchBuf, 0, scratchBuf.Length)) != 0)
                {
                    wReqInfo.WriteDestinationStream.Write(scratchBuf, 0, _bytesRead);
                    recvdBytes += _bytesRead;
                    long recvdBytesLong = recvdBytes;
                    // Counts only bytes read in this run. _bgWorker_ProgressChanged ignores this
                    // value and reads the argument array instead.
                    percentage = (int)((recvdBytesLong * 100) / wholeFileSize);

                    // Absolute position, e.g. 4096 resumed plus 8192 read reports 12288. Each report
                    // gets its own arguments, since the UI thread reads them after this loop moves on.
                    TaskArguments = new object[3];
                    TaskArguments[0] = recvdBytesLong + wReqInfo.PrevBytesRead;
                    TaskArguments[1] = wholeFileSize;
                    WLDirectUpdateListener listener = wReqInfo.Listener;
                    TaskArguments[2] = listener;
                    // progressBarCount starts at 0 and is incremented after the check, so reports
                    // go out on the 11th chunk, then on the 21st, 31st and so on.
                    if (progressBarUpdateRate == progressBarCount)
                    {
                        bgWorker.ReportProgress(percentage, TaskArguments);
                        progressBarCount = 0;
                    }
                    progressBarCount = progressBarCount + 1;
                    // Flushing each chunk keeps the file on disk up to date, so the length a later
                    // resume measures includes every chunk written.
                    wReqInfo.WriteDestinationStream.Flush();


                }
            }
            catch (Exception ex)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.DOWNLOAD_ERROR"), ex);
            }
            // Total bytes now in the file: the resumed size plus this run's bytes. For example,
            // 40000 resumed plus 60000 read gives 100000.
            wReqInfo.BytesRead = wReqInfo.BytesRead + recvdBytes;
            // final update so that download is notified as done to WLDirectUpdateListener
            if(recvdBytes != 0) { 
                // Resends the last position so the listener sees the final byte count, even when
                // the last chunks fell between scheduled reports.
                bgWorker.ReportProgress(percentage, TaskArguments); 
            }
            WLUtils.LOG("Read value is " + _bytesRead);
            WLUtils.LOG("Read BytesRead is " + wReqInfo.BytesRead);
            e.Result = wReqInfo;
        }

        private void _bgWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            object[] responseValues = (object[])e.UserState;
            WLDirectUpdateListener listener = (WLDirectUpdateListener)responseValues[2];
            // The argument array holds completed bytes, total and listener; onProgress takes total
            // before completed.
            listener.onProgress(WLDirectUpdateStatus.DOWNLOAD_IN_PROGRESS, (long)responseValues[1], (long)responseValues[0]);
        }

        /// <summary>
        /// async void, so the unzip can be awaited without blocking; the handlers are detached
        /// first so the next download attaches fresh ones.
        /// </summary>
        private async void _bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bgWorker.DoWork -= new DoWorkEventHandler(_bgWorker_DoWork);
            bgWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(_bgWorker_RunWorkerCompleted);
            bgWorker.ProgressChanged -= new ProgressChangedEventHandler(_bgWorker_ProgressChanged);
            WebRequestInfo wReqInfo = e.Result as WebRequestInfo;
            wReqInfo.ReadSourceStream.Close();
            wReqInfo.WriteDestinationStream.Flush();
            wReqInfo.WriteDestinationStream.Close();
            
            // Cleared before reporting so a listener may start a new download from inside
            // onFinish; already null when stop() ended the download.
            bool stopped = _wClient == null;
            _wClient = null;

            WLUtils.LOG("wReqInfo.BytesRead" + wReqInfo.BytesRead);
            WLUtils.LOG("wReqInfo.PackedSz" + wReqInfo.PackedSz);
            WLUtils.LOG("wReqInfo.PrevBytesRead" + wReqInfo.PrevBytesRead);
            try
            {
                // A stopped download is cancelled, and a short or overlong file is treated as a
                // network failure; the partial zip is kept so the next start with the same
                // checksum can resume.
                if (wReqInfo.PackedSz != wReqInfo.BytesRead)
                {
                    _wClient = null;
                    wReqInfo.Listener.onFinish(stopped ? WLDirectUpdateStatus.CANCELLED : WLDirectUpdateStatus.FAILURE_NETWORK_PROBLEM);
                    return;
                }


                WLUtils.LOG(messages.getMessage("WLDirectUpdate.DOWNLD_SUCCESS"));
                // Integrity is checked over the whole zip file on disk, so a resumed download is
                // verified as a single file.
                bool isSignatureVerified = verifySignature();
                if (!isSignatureVerified)
                {
                    WLUtils.LOG(messages.getMessage("WLDirectUpdate.FAILURE_INTEGRITY"));
                    wReqInfo.Listener.onFinish(WLDirectUpdateStatus.FAILURE_INTEGRITY);
                }
                else
                {
                    // Reported with completed equal to total, so the listener shows full progress
                    // while unzipping.
                    wReqInfo.Listener.onProgress(WLDirectUpdateStatus.UNZIP_IN_PROGRESS, wReqInfo.PackedSz, wReqInfo.PackedSz);
                    bool returnVal = await UnzipAndListFilesFolders.unzipToIsolatedStoreLocSharpGISLib();

                    if (returnVal == true)
                    {
                        WLUtils.LOG(messages.getMessage("WLDirectUpdate.UNZIP_SUCCESS"));
                        // Storing the checksum again after a successful unzip keeps the stored
                        // value equal to the installed update.
                        WLConfig.getWLConfig().setInProgressChecksumPref(wReqInfo.ChecksumValue);
                        wReqInfo.Listener.onFinish(WLDirectUpdateStatus.SUCCESS);
                    }
                    else
                    {
                        WLUtils.LOG(messages.getMessage("WLDirectUpdate.UNZIP_FAILED"));
                        wReqInfo.Listener.onFinish(WLDirectUpdateStatus.FAILURE_UNZIPPING);
                    }
                }

                // Reached after an integrity failure, a failed unzip or a success; in each case
                // the zip is removed so a later start cannot resume from it.
                isoStore.DeleteFile(DOWNLOADED_ZIP_FILE_NAME);
            }
            catch (IsolatedStorageException ex)
            {
                Debugger.Log(0, null, messages.getMessage("WLDirectUpdate.DELETE_ZIP") + ex.StackTrace);
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.DELETE_ZIP"), ex);
            }
        }

        private bool verifySignature()
        {
            return new WLDirectUpdateZipFileIntegrityChecker().verify(DOWNLOADED_ZIP_FILE_NAME);
        }

        /// <summary>
        /// Returns the current length of the partial zip, or 0 when the file is absent or storage
        /// access fails. start then uses this value for the Range header and for the starting byte
        /// count.
        /// </summary>
        private long checkAndReturnPartialDwnldInfo()
        {
            long alreadySize = 0;
            try
            {
                WLUtils.LOG("isoStore.FileExists(DOWNLOADED_ZIP_FILE_NAME) " + isoStore.FileExists(DOWNLOADED_ZIP_FILE_NAME));
                if (isoStore.FileExists(DOWNLOADED_ZIP_FILE_NAME))
                {
                    using (IsolatedStorageFileStream fStream = new IsolatedStorageFileStream(DOWNLOADED_ZIP_FILE_NAME, FileMode.Open, isoStore))
                    {
                        alreadySize = fStream.Length;
                        fStream.Close();
                    }
                }


                return alreadySize;

            }
            catch (IsolatedStorageException e)
            {
                WLUtils.LOG(messages.getMessage("WLDirectUpdate.READING_ZIP_FAILED") + " -- can be ignored");
            }
            return 0;
        }
        
        private bool isHasEnoughSpaceOnDevice(long packedSize, long unpackedSize)
        {
                // Needs room for the zip and its contents together, strictly more than their sum:
                // 10 MB packed and 30 MB unpacked require over 40 MB free.
                return (isoStore.AvailableFreeSpace > (packedSize + unpackedSize)) ? true : false;

        }

        private Boolean isDownloaderStarted()
        {
            // The worker still copying a stopped download also counts as started.
            if (_wClient != null || bgWorker.IsBusy)
            {
                return true;
            }
            return false;
        }

        private bool isStartFreshDownload(long currentChecksum)
        {
            // A fresh start is chosen when the stored checksum differs or is 0. Only a repeat of
            // the same non-zero checksum resumes, e.g. stored 123 and current 123 resumes, while
            // stored 123 and current 456 starts fresh and stores 456.
            long prefValue = Convert.ToInt64(WLConfig.getWLConfig().getInProgressCehcksumPref());
            if ((currentChecksum != prefValue) || (prefValue == 0))
            {
                WLConfig.getWLConfig().setInProgressChecksumPref(currentChecksum);
                return true;
            }
            return false;
        }
    }

}
