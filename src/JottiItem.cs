using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using JottiQ.Status;
using Trinet.Core.IO.Ntfs;

namespace JottiQ
{
    /// <summary>
    /// Encapsulates information about the file and its state
    /// </summary>
    public class JottiItem : INotifyPropertyChanged
    {

        // Properties and backing fields
        #region Filepath property
        /// <summary>
        /// Full file path
        /// </summary>
        private string filePath;
        /// <summary>
        /// Access the file/dir path of the item
        /// </summary>
        public string FilePath
        {
            get { return filePath; }
            // Changing the path does not refresh size, hashes or state; call Reset for that.
            // DisplayPath raises no change event of its own.
            set { filePath = value; OnPropertyChanged("FilePath"); }
        }
        #endregion
        #region Stream component property
        /// <summary>
        /// Alternate data stream component, or empty
        /// </summary>
        private string streamComponent;
        /// <summary>
        /// Access the file-stream name of the item
        /// </summary>
        public string StreamComponent
        {
            get { return streamComponent; }
            // Null or empty means the main file; otherwise this names an NTFS alternate data
            // stream.
            set { streamComponent = value; OnPropertyChanged("StreamComponent");  }
        }
        #endregion
        #region Size property
        /// <summary>
        /// Cached file (stream) size
        /// </summary>
        private long size;
        /// <summary>
        /// Access the file-size of the item
        /// </summary>
        public long Size
        {
            get { return this.size; }
            set
            {
                // Only negatives throw, and zero is allowed. Reset bypasses this check by writing
                // its -1 sentinel to the field.
                if (value < 0)
                    throw new ArgumentException("File size must be positive");
                this.size = value;
                // The change is raised under the name "FileSize", so listeners must watch that
                // name.
                OnPropertyChanged("FileSize");
            }
        }
        #endregion
        #region Hashes property
        /// <summary>
        /// Cached file hashes, keyed by hash-name.
        /// </summary>
        private Dictionary<String, String> fileHashes;
        /// <summary>
        /// Get the file hashes for this item.
        /// </summary>
        public Dictionary<String, String> FileHashes
        {
            get { return this.fileHashes; }
            set { this.fileHashes = value; OnPropertyChanged("FileHashes"); }
        }
        #endregion
        #region Queue dates
        /// <summary>
        /// When was this item placed on the queue.
        /// </summary>
        private DateTime addedToQueueDate;
        public DateTime AddedToQueueDate
        {
            get { return this.addedToQueueDate; }
            set { this.addedToQueueDate = value; OnPropertyChanged("AddedToQueueDate"); }
        }
        /// <summary>
        /// When did the item leave the queue (process completed, cancelled or with error).
        /// </summary>
        private DateTime endOfQueueDate;
        public DateTime EndOfQueueDate
        {
            get { return this.endOfQueueDate; }
            set { this.endOfQueueDate = value; OnPropertyChanged("EndOfQueueDate"); }
        }
        #endregion
        #region State property
        /// <summary>
        /// State encapsulating process stage and whether its successful or not.
        /// </summary>
        private ItemState state;
        /// <summary>
        /// Get and set the item state, triggers property change events.
        /// </summary>
        public ItemState State
        {
            get { return this.state; }
            set { this.state = value; OnPropertyChanged("State"); }
        }
        #endregion
        #region ScanId property
        /// <summary>
        /// Scan ID value from upload, used to retrieve results.
        /// </summary>
        private String scanID;
        /// <summary>
        /// Get and set scan ID, which triggers property change events.
        /// </summary>
        public String ScanID
        {
            get { return this.scanID; }
            set { this.scanID = value; OnPropertyChanged("ScanID"); }
        }
        #endregion
        #region Status message property
        /// <summary>
        /// Brief description of status of item for references in the list or to return exceptions.
        /// </summary>
        private String statusMessage;
        public String StatusMessage
        {
            get { return this.statusMessage; }
            set { this.statusMessage = value; OnPropertyChanged("StatusMessage"); }
        }
        #endregion
        #region Detailed status property
        /// <summary>
        /// Status reporter for displaying detailed multi-update status on updates/uploads.
        /// </summary>
        private IStatusReporter detailedStatus;
        /// <summary>
        /// Get and set the status reporter, which triggers property changed events.
        /// </summary>
        public IStatusReporter DetailedStatus
        {
            get { return this.detailedStatus; }
            set { this.detailedStatus = value; OnPropertyChanged("DetailedStatus"); }
        }
        #endregion
        #region Force upload flag
        /// <summary>
        /// Set if the item should be uploaded regardless of results in the cloud.
        /// </summary>
        private bool forceUpload;
        /// <summary>
        /// Get and set the forced resubmission flag, which triggers property change events.
        /// </summary>
        public bool ForceUpload
        {
            get { return this.forceUpload; }
            set { this.forceUpload = value; OnPropertyChanged("ForceUpload"); }
        }
        #endregion
        #region Jotti results property
        /// <summary>
        /// Display class the abstracts over the requested results from a Jotti scan.
        /// </summary>
        private JottiResult jottiResult;
        /// <summary>
        /// Get and set the scan results, which triggers property change events.
        /// </summary>
        public JottiResult JottiResult
        {
            get { return this.jottiResult; }
            set { this.jottiResult = value; OnPropertyChanged("JottiResult"); }
        }
        #endregion


        #region Locking support

        /// <summary>
        /// Set to whatever operation currently holds this item. CancelProcessing signals it when it
        /// is a QueueOperation.
        /// </summary>
        public Object _locked;
        public bool _canceled;
        #endregion

        #region JottiItem constructor
        /// <summary>
        /// Create and initialize the JottiItem object.
        /// </summary>
        /// <param name="filePath">Item file path.</param>
        /// <param name="streamComponent">
        /// Item NTFS alternate-stream component name, or null (to specify the file itself). Must not be the empty string.
        /// </param>
        /// <param name="addedToQueueDate">Current time</param>
        public JottiItem(string filePath, string streamComponent, DateTime addedToQueueDate)
        {
            // The fields are assigned directly, so no change events fire during construction.
            this.filePath = filePath;
            this.streamComponent = streamComponent;
            this.addedToQueueDate = addedToQueueDate;
            // The dictionary must exist before Reset runs, because Reset clears it.
            this.fileHashes = new Dictionary<string, string>(5);
            this.Reset(false);
        }
        /// <summary>
        /// Create and initialize the JottiItem object.
        /// </summary>
        /// <param name="filePath">Item file path.</param>
        /// <param name="addedToQueueDate">Current time</param>
        public JottiItem(string filePath, DateTime addedToQueueDate)
            : this(filePath, null, addedToQueueDate)
        { }
        #endregion


        #region public void Reset()
        /// <summary>
        /// Reset state of the item to its initial state: preparing to process
        /// the item in the queue.
        /// </summary>
        /// <param name="forceFreshUpload">If true, don't allow the file to be cached in Jotti's database.</param>
        public void Reset(Boolean forceFreshUpload)
        {
            // Written to the field because the setter rejects negatives. It stays -1 if the file
            // or stream lookup below throws.
            this.size = -1;
            this.FileHashes.Clear();
            this.ForceUpload = forceFreshUpload;
            // Old result, scan ID and status are cleared so a re-queued item shows nothing from
            // its previous run.
            this.JottiResult = null;
            this.ScanID = null;
            this.DetailedStatus = null;
            try
            {
                var fileInfo = new FileInfo(this.filePath);
                // A null or empty stream name means the main file. A missing file throws and is
                // caught below as Error.
                if (string.IsNullOrEmpty(StreamComponent))
                {
                    this.Size = fileInfo.Length;
                }

                else if (fileInfo.AlternateDataStreamExists(this.StreamComponent))
                {
                    // Opened only to read its size.
                    AlternateDataStreamInfo streamInfo = fileInfo.GetAlternateDataStream(this.StreamComponent, System.IO.FileMode.Open);
                    this.Size = streamInfo.Size;
                }

                else
                {
                    // A missing stream uses the NTFS library's own message text, filled with the
                    // stream name and then the path.
                    string strErr = string.Format(Trinet.Core.IO.Ntfs.Properties.Resources.Culture, Trinet.Core.IO.Ntfs.Properties.Resources.Error_StreamNotFound, this.StreamComponent, this.FilePath);
                    throw new IOException(strErr);
                }

                // Checks for JottiMaxFileSize
                if (this.Size > App.MaxFileSize)
                {
                    this.State = ItemState.Error;
                    // FileSizeFormatProvider handles the "fs" specifier for both values. Returning
                    // here leaves the item in Error with Size already set.
                    this.StatusMessage = string.Format(new JottiQ.FileSizeFormatProvider(), "File too large ({0:fs}); Jotti only supports files upto {1:fs}.", this.Size, App.MaxFileSize);
                    return;
                }

                this.State = ItemState.Fresh;
                this.StatusMessage = "Awaiting processing.";
            }
            catch (Exception e)
            {
                // Any failure ends in Error with the exception text. No exception leaves Reset.
                this.State = ItemState.Error;
                this.StatusMessage = "Error: " + e.Message;
            }
        }
        #endregion

        #region Property change evennt dispatcher
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(String name)
        {
            // Copied to a local so an unsubscribe between the null check and the call cannot null
            // the handler.
            var handlers = this.PropertyChanged;
            if (handlers != null)
            {
                handlers(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region OpenObjectStream()
        /// <summary>
        /// Open a stream object against this item, for reading only.
        /// </summary>
        /// <returns>A read-only stream of the alternate data fork or file item.</returns>
        /// <exception cref="IOException" />
        public FileStream OpenObjectStream()
        {
            // Read-only. The caller owns the returned stream and must dispose it. FileMode.Open
            // throws if the file is missing.
            FileStream streamForFork = null;
            if (string.IsNullOrEmpty(this.StreamComponent))
            {
                streamForFork = new FileStream(this.FilePath, System.IO.FileMode.Open, FileAccess.Read);
            }
            else if (FileSystem.AlternateDataStreamExists(this.FilePath, this.StreamComponent))
            {
                AlternateDataStreamInfo streamForFile = FileSystem.GetAlternateDataStream(this.FilePath, this.StreamComponent,
                    System.IO.FileMode.Open);
                streamForFork = streamForFile.OpenRead();
            }
            else
            {
                string error = string.Format(Trinet.Core.IO.Ntfs.Properties.Resources.Culture, Trinet.Core.IO.Ntfs.Properties.Resources.Error_StreamNotFound,
                        StreamComponent, FilePath);
                throw new IOException(error);
            }
            return streamForFork;
        }
        #endregion
        #region StreamSuffixString()
        /// <summary>
        /// Retrieve a short string to append to the displayed filename, identifying
        /// the alternate data stream associated with this item.
        /// </summary>
        /// <returns>Short colon-prefixed stream component, or empty if the
        /// item is not an alternate data stream fork.
        /// </returns>
        public string StreamSuffixString()
        {
            // A stream named "data" gives ":data"; the main file gives "".
            return (!string.IsNullOrEmpty(StreamComponent)) ? ":" + StreamComponent : "";
        }
        /// <summary>
        /// Display path: path with stream fork component if in use
        /// </summary>
        public string DisplayPath
        {
            get
            {
                // Path "C:\x\a.txt" with stream "data" gives "C:\x\a.txt:data".
                return this.filePath + this.StreamSuffixString();
            }
        }
        #endregion

        #region GetLinkToScanResults()
        public string GetLinkToScanResults()
        {
            // Null until a result is stored, and again after Reset.
            return (jottiResult != null) ? jottiResult.URL : null;
        }
        #endregion


        #region CancelProcessing()
        public void CancelProcessing()
            {
                // The flag is set before signalling, so an operation woken by the signal already
                // sees it.
                this._canceled = true;

                if (this._locked != null && this._locked is QueueOperation)
                {
                    (this._locked as QueueOperation).Signal();
                }
            }
        #endregion
    }
}
