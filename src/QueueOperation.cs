using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Xml;

namespace JottiQ
{
    /// <summary>
    /// One processing step on a queue item, run by an upload thread while the item's _locked holds
    /// it. The step depends on the item's state and leaves the item in the next one.
    /// </summary>
    public class QueueOperation
    {
        /// <summary>
        /// How long an unfinished scan waits before its results are asked for again.
        /// </summary>
        private const int ResultsPollMilliseconds = 5000;

        private readonly JottiItem item;
        /// <summary>
        /// Never reset: it stays set so that a Signal that comes before the wait still ends it.
        /// Each step gets a new operation, so no reset is needed.
        /// </summary>
        private bool signaled;

        public QueueOperation(JottiItem item)
        {
            this.item = item;
        }

        /// <summary>
        /// Ends a wait of this operation at once, as when its item is cancelled.
        /// </summary>
        public void Signal()
        {
            // Locks the operation itself, the object that GetResults waits on.
            lock (this)
            {
                signaled = true;
                Monitor.PulseAll(this);
            }
        }

        public void Run()
        {
            // Named before the step runs, so the error message says which step failed.
            string step = null;
            try
            {
                // One step per call: the state chooses the step, the step sets the next state, and
                // any other state does nothing.
                switch (item.State)
                {
                    case ItemState.Fresh: step = "Reading the file"; ComputeHashes(); break;
                    case ItemState.NeedNumberCheck: step = "Looking up the checksums"; CheckHashes(); break;
                    case ItemState.NeedScan: step = "Uploading"; Upload(); break;
                    case ItemState.NeedResults: step = "Fetching the results"; GetResults(); break;
                }
            }
            catch (Exception e)
            {
                // getXmlResponse wraps the cause, which says more than its wrapper.
                Exception cause = e.InnerException ?? e;
                if (cause is UserCanceledException)
                {
                    // The item stays in NeedScan, to start over when it is taken again.
                    item.StatusMessage = cause.Message;
                    return;
                }
                // Any other failure, network errors included, leaves the item in Error, where the
                // upload threads never take it again.
                item.State = ItemState.Error;
                item.StatusMessage = step + " failed: " + cause.Message;
            }
        }

        private void ComputeHashes()
        {
            // An empty file is finished without hashing, lookup or upload.
            if (item.Size == 0)
            {
                item.State = ItemState.Done;
                item.EndOfQueueDate = DateTime.Now;
                item.StatusMessage = "Empty; nothing to scan.";
                return;
            }

            item.StatusMessage = "Computing checksums.";
            // One stream is read twice: both hashes need all of the data, so it is rewound in
            // between, which needs a seekable stream.
            using (Stream stream = item.OpenObjectStream())
            {
                item.FileHashes["md5"] = Hash(MD5.Create(), stream);
                stream.Position = 0;
                item.FileHashes["sha1"] = Hash(SHA1.Create(), stream);
            }
            // ForceUpload skips the lookup, so even a file the service knows is uploaded again.
            item.State = item.ForceUpload ? ItemState.NeedScan : ItemState.NeedNumberCheck;
            item.StatusMessage = "Awaiting checksum lookup.";
        }

        private static string Hash(HashAlgorithm algorithm, Stream stream)
        {
            using (algorithm)
            {
                // Lowercase hex without dashes: bytes 0A 1B give "0a1b". An MD5 is 32 characters,
                // a SHA-1 40.
                return BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        private void CheckHashes()
        {
            item.StatusMessage = "Looking up checksums.";
            var fields = new Dictionary<string, object> { { "md5", item.FileHashes["md5"] }, { "sha1", item.FileHashes["sha1"] } };
            XmlElement root = XmlHelper.getXmlResponse(XmlHelper.ServiceUrl("hashsearch.php"), HttpMethod.Get, fields).DocumentElement;
            if (!XmlHelper.HandleBasicErrors(item, root))
                return;

            // Any answer but Results means that the service does not know the file yet.
            var result = new JottiResult();
            if (XmlHelper.LoadResultsFromXML(root, result))
            {
                TakeResult(result);
            }
            else
            {
                item.State = ItemState.NeedScan;
                item.StatusMessage = "Unknown to the service; awaiting upload.";
            }
        }

        private void Upload()
        {
            App app = (App)Application.Current;
            XmlElement root;
            using (Stream stream = item.OpenObjectStream())
            {
                var upload = new XmlHelper.FileUploadData(Path.GetFileName(item.FilePath) + item.StreamSuffixString(), stream, item,
                    () => !item._canceled && app.CanProcess);
                // Shown as the item's detailed status during the upload, and cleared in finally
                // even when the upload throws.
                item.DetailedStatus = upload;
                try
                {
                    var fields = new Dictionary<string, object> { { "file", upload } };
                    root = XmlHelper.getXmlResponse(XmlHelper.ServiceUrl("fileupload.php"), HttpMethod.Post, fields).DocumentElement;
                }
                finally
                {
                    item.DetailedStatus = null;
                }
            }
            if (!XmlHelper.HandleBasicErrors(item, root))
                return;

            var result = new JottiResult();
            // An upload must answer with Results; any other answer makes this step fail.
            if (!XmlHelper.LoadResultsFromXML(root, result))
                throw new InvalidDataException("the service sent no results.");
            TakeResult(result);
        }

        private void TakeResult(JottiResult result)
        {
            // Every later GetResults refills this same result object.
            item.JottiResult = result;
            item.ScanID = result.ScanID;
            item.State = ItemState.NeedResults;
            item.StatusMessage = "Awaiting results.";
        }

        private void GetResults()
        {
            var fields = new Dictionary<string, object> { { "scanid", item.ScanID } };
            XmlElement root = XmlHelper.getXmlResponse(XmlHelper.ServiceUrl("results.php"), HttpMethod.Get, fields).DocumentElement;
            if (!XmlHelper.HandleBasicErrors(item, root))
                return;

            // Refills the result kept since the lookup or upload, so listeners bound to it see the
            // updates.
            JottiResult result = item.JottiResult;
            if (!XmlHelper.LoadResultsFromXML(root, result))
                throw new InvalidDataException("the service sent no results.");

            if (result.Finished)
            {
                item.State = ItemState.Done;
                item.EndOfQueueDate = DateTime.Now;
                item.StatusMessage = "Scan finished: " + ((result.Detections == 0) ? "nothing found." : result.Detections + " detection(s).");
                return;
            }

            // Not finished yet: the item stays in NeedResults, and this thread keeps it for up to
            // ResultsPollMilliseconds, so polls are spaced at least that far apart.
            item.StatusMessage = "Scanning...";
            lock (this)
            {
                // Checked under the lock so a Signal that came first is not missed; Wait releases
                // the lock so that Signal can take it.
                if (!signaled)
                {
                    Monitor.Wait(this, ResultsPollMilliseconds);
                }
            }
        }
    }
}
