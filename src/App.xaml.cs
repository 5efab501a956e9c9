using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Trinet.Core.IO.Ntfs;

namespace JottiQ
{
    /// <summary>
    /// Interaction logic for App.xaml: the start, the queue and the upload threads that process it.
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        private const int UploadThreadCount = 2;

        /// <summary>
        /// Largest file the scanning service takes, read at start; 0 when it could not be read.
        /// </summary>
        public static long MaxFileSize { get; private set; }

        /// <summary>
        /// The queue. Lock it while reading or changing it; the upload threads wait on it.
        /// </summary>
        public ObservableCollection<JottiItem> JottiItems { get; private set; }

        private bool canProcess;

        /// <summary>
        /// Whether the upload threads may take items.
        /// </summary>
        public bool CanProcess
        {
            get { return canProcess; }
            set
            {
                canProcess = value;
                OnPropertyChanged("CanProcess");
                NotifyUploadThreads();
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The context menu switches end the process in InternalCommand; the rest are paths.
            var paths = new List<string>();
            foreach (string arg in e.Args)
            {
                if (!ShellContextMenu.InternalCommand(arg))
                {
                    paths.Add(arg);
                }
            }

            // The size check's wait window closes before any other window is open, so the
            // application shuts down only once told to (App.xaml), until the main window is up.
            MaxFileSize = UploadSizeChecker.Check();

            JottiItems = new ObservableCollection<JottiItem>();
            CanProcess = true;
            for (int i = 0; i < UploadThreadCount; i++)
            {
                new Thread(UploadThreadWork) { IsBackground = true, Name = "Upload " + i }.Start();
            }

            var window = new MainWindow();
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            ProcessFiles(paths.ToArray());
            window.UpdateQueueSummary();
            window.Show();
        }

        /// <summary>
        /// Queues the files (and their streams) and folders at these paths.
        /// </summary>
        public void ProcessFiles(string[] paths)
        {
            lock (JottiItems)
            {
                foreach (string path in paths)
                {
                    interpretFileObject(JottiItems, path);
                }
            }
            NotifyUploadThreads();
        }

        /// <summary>
        /// Queues what a path names: a folder's contents, subfolders included, or a file and each
        /// of its alternate data streams. A path that does not exist is queued as a file, so that
        /// its item shows the error.
        /// </summary>
        public static void interpretFileObject(ObservableCollection<JottiItem> items, string path)
        {
            if (Directory.Exists(path))
            {
                foreach (string entry in Directory.GetFileSystemEntries(path))
                {
                    interpretFileObject(items, entry);
                }
                return;
            }

            items.Add(new JottiItem(path, DateTime.Now));
            if (File.Exists(path))
            {
                foreach (AlternateDataStreamInfo stream in FileSystem.ListAlternateDataStreams(path))
                {
                    items.Add(new JottiItem(path, stream.Name, DateTime.Now));
                }
            }
        }

        /// <summary>
        /// Wakes the upload threads to look for work, as after the queue or CanProcess changed.
        /// </summary>
        public void NotifyUploadThreads()
        {
            lock (JottiItems)
            {
                Monitor.PulseAll(JottiItems);
            }
        }

        private void UploadThreadWork()
        {
            while (true)
            {
                QueueOperation operation;
                JottiItem item;
                lock (JottiItems)
                {
                    while ((item = NextItem()) == null)
                    {
                        Monitor.Wait(JottiItems);
                    }
                    operation = new QueueOperation(item);
                    item._locked = operation;
                }

                operation.Run();

                lock (JottiItems)
                {
                    item._locked = null;
                }
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    var window = MainWindow as MainWindow;
                    if (window != null)
                    {
                        window.UpdateQueueSummary();
                    }
                }));
            }
        }

        /// <summary>
        /// The first item in queue order that is free and still has a step to take, or null when
        /// there is none or processing is paused. Call it holding the JottiItems lock.
        /// </summary>
        private JottiItem NextItem()
        {
            if (!CanProcess)
                return null;

            return JottiItems.FirstOrDefault(ji => ji._locked == null && !ji._canceled
                && (ji.State == ItemState.Fresh || ji.State == ItemState.NeedNumberCheck
                    || ji.State == ItemState.NeedScan || ji.State == ItemState.NeedResults));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            var handlers = PropertyChanged;
            if (handlers != null)
            {
                handlers(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
