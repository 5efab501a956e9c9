/*
 * Provides the main queue window for a list of JottiItem entries held in App.JottiItems, which
 * background upload work also reads. Files arrive by drag and drop or an open dialog and are
 * passed to App methods. Command handlers reorder, reset, remove, save or delete the selected
 * entries, and the window title summarises the queue's state. Every change to the shared
 * collection happens inside lock (app.JottiItems), and App.NotifyUploadThreads is called after the
 * lock is released whenever items are added or reset. The collection-change subscription is made
 * in Window_Loaded and removed in Window_Closed, and between those two points every change to the
 * queue refreshes the title.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows;
using JottiQ;
using JottiQ.Utility;
using Trinet.Core.IO.Ntfs;
using System.Drawing.Imaging;
using Microsoft.Win32;

namespace JottiQ
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            try
            {
                // A failure while building the XAML is shown to the user and then stops
                // construction, so no partly initialised window opens.
                InitializeComponent();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                // A bare throw rethrows the same exception object, so the caller of the
                // constructor still sees the failure after the message box closes.
                throw;
            }
        }

        private void JottiItemsChanged(object obj, NotifyCollectionChangedEventArgs args)
        {
            // Runs on every add, remove, move or replace in App.JottiItems, so the title counts
            // always follow the queue.
            UpdateQueueSummary();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The icon is loaded from a pack URI into the application's resources; its decoder
            // keeps every frame of the .ico file, and one of those frames is reused below.
            var icon = ImageHelper.CreateBitmapFrameFromUri(new Uri("pack://application:,,,/lady-bug.ico", UriKind.Absolute));
            ImageHelper.SetWindowIcon(this, icon);

            // Use the 48x48 image as the window background.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                BitmapFrame backgroundFrame = null;

                // Frame index 14 is used when the icon has more than 14 frames; otherwise the
                // first 48-pixel, 32-bit frame is searched for, and First throws if no such frame
                // exists.
                if (icon.Decoder.Frames.Count > 14)
                {
                    backgroundFrame = icon.Decoder.Frames[14];
                }
                else
                {
                    backgroundFrame = icon.Decoder.Frames.First(f => f.PixelHeight == 48 && f.Format.BitsPerPixel == 32);
                }

                imageBackground.Source = backgroundFrame;
            }

            App app = (App)Application.Current;
            // The subscription is made here and not in the constructor, so that Window_Closed can
            // remove the same handler.
            app.JottiItems.CollectionChanged += JottiItemsChanged;

            Updater.CheckForUpdates(false);
        }

        private void itemsListView_Drop(object sender, DragEventArgs e)
        {
            // Only file-drop payloads are accepted; any other data dropped on the list is ignored.
            if ((e.Data is DataObject) && ((DataObject)e.Data).ContainsFileDropList())
            {
                App app = (App)Application.Current;
                // Every dropped path is added while the lock is held, so other users of the
                // collection see the whole drop at once rather than part of it.
                lock (app.JottiItems)
                {
                    foreach (string s in ((DataObject)e.Data).GetFileDropList())
                    {
                        App.interpretFileObject(app.JottiItems, s);
                    }
                }
                // Called after the lock is released, so that code reacting to the notification can
                // take the lock itself.
                app.NotifyUploadThreads();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // No future processing...
            App app = (App)Application.Current;
            // Clearing CanProcess on close means processing does not continue after the window is
            // gone.
            app.CanProcess = false;
            // Remove JottiItemsChanged event handler...
            app.JottiItems.CollectionChanged -= JottiItemsChanged;
        }

        /// <summary>
        /// Special hotkeys that are outside of CommandBindings scope.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Matching needs both the key and the exact modifier set, so Ctrl+Shift+K does not
            // fire a binding for Ctrl+K; the command runs with 0 as its parameter.
            foreach (InputBinding binding in InputBindings)
            {
                KeyGesture kg = binding.Gesture as KeyGesture;
                if (kg != null)
                {
                    if (kg.Key == e.Key && kg.Modifiers == Keyboard.Modifiers)
                    {
                        if (binding.Command != null)
                        {
                            binding.Command.Execute(0);
                            e.Handled = true;
                        }
                    }
                }
            }

            // A second pass runs over the RoutedCommands in CommandBindings, because their
            // gestures live on the command itself rather than in InputBindings.
            foreach (CommandBinding binding in CommandBindings)
            {
                RoutedCommand rCmd = binding.Command as RoutedCommand;
                if (rCmd != null)
                {
                    foreach (InputGesture ig in rCmd.InputGestures)
                    {
                        KeyGesture kg = ig as KeyGesture;
                        if (kg != null)
                        {
                            if (kg.Key == e.Key && kg.Modifiers == Keyboard.Modifiers)
                            {
                                rCmd.Execute(0, this);
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }

        #region Queue Methods

        /// <summary>
        /// Cache for the title prefix, built on first use by CaptionBase.
        /// </summary>
        private string captionBase;

        private string CaptionBase
        {
            get
            {
                if (captionBase == null)
                {
                    var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                    var name = assembly.GetName();
                    var version = name.Version;
                    // Only Major.Minor.Build are shown, so the revision part of the assembly
                    // version never appears in the title.
                    captionBase = name.Name + " v" + version.Major + "." + version.Minor + "." + version.Build;
                }
                return captionBase;
            }
        }

        public void UpdateQueueSummary()
        {
            var title = CaptionBase;

            // Items that are Done with no result or with zero detections fall into none of these
            // counters. Every state other than Error and Done counts as remaining, Inactive
            // included.
            int numThreats = 0, numErrors = 0, itemsRemaining = 0;

            App app = (App)Application.Current;
            lock (app.JottiItems)
            {
                foreach (JottiItem i in app.JottiItems)
                {
                    switch (i.State)
                    {
                        case ItemState.Error: numErrors++; break;
                        case ItemState.Done:
                            if (i.JottiResult != null && i.JottiResult.Detections > 0)
                            {
                                numThreats++;
                            }
                            break;
                        default: itemsRemaining++; break;
                    }
                }
            }

            // first adds " - " before the first part and ", " before later ones. For example, 2
            // remaining, 1 threat and 0 errors give "<prefix> - 2 items remaining, 1 suspicious
            // item".
            bool first = true;
            if (itemsRemaining > 0)
            {
                title += (first ? " - " : ", ");
                first = false;
                if (itemsRemaining > 1)
                {
                    title += itemsRemaining + " items remaining";
                }
                else
                {
                    title += "1 item remaining";
                }
            }
            if (numThreats > 0)
            {
                title += (first ? " - " : ", ");
                first = false;
                if (numThreats > 1)
                {
                    title += numThreats + " suspicious items";
                }
                else
                {
                    title += "1 suspicious item";
                }
            }
            if (numErrors > 0)
            {
                title += (first ? " - " : ", ");
                first = false;
                if (numErrors > 1)
                {
                    title += numErrors + " errors";
                }
                else
                {
                    title += "1 error";
                }
            }

            // With more than 15 queued items the fixed warning text is put before the whole title,
            // and the FirstTime setting is set to true and saved once, because the Save call only
            // runs while the setting is still false.
            if (app.JottiItems.Count > 15)
            {
                title = "I AM VERY INCONSIDERATE AND IN VIOLATION OF THE TERMS I HAVE AGREED TO OBEY." + " - " + title;

                if (!Properties.Settings.Default.FirstTime)
                {
                    Properties.Settings.Default.FirstTime = true;
                    Properties.Settings.Default.Save();
                }
            }

            Title = title;
        }

        #endregion

        #region CommandBinding Executes

        #region File Actions

        private void AddFiles_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void AddFiles_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // An as-cast, so app is null if the current application is not an App.
            App app = (Application.Current as App);

            // Configure open file dialog box
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ".*";
            dlg.Filter = "All files (*.*)|*.*";
            dlg.Multiselect = true;
            // The dialog keeps file names exactly as the user picks them and can return more than
            // one path in FileNames.
            dlg.AddExtension = false;

            // Show open file dialog box
            bool? result = dlg.ShowDialog(this);

            // Process open file dialog box results 
            if (result.HasValue && result.Value)
            {
                // Open document 
                app.ProcessFiles(dlg.FileNames);
            }
        }

        private void ActionsMenu_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            bool canExec = false;
            foreach (MenuItem i in menuitemActions.Items)
            {
                // The OR stays false until some entry in the Actions menu can run, so the menu is
                // enabled whenever any of its commands is.
                canExec |= i.Command.CanExecute(null);
            }
            e.CanExecute = canExec;
        }

        private void ActionDeleteObject_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (itemsListView.SelectedItem != null);
        }

        /// <summary>
        /// Permanently deletes the selected files or streams and removes them from the queue.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ActionDeleteObject_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);

            MessageBoxResult result = MessageBox.Show(this,
                "Are you sure you want to permanently delete the selected object(s)? This action cannot be undone.",
                "Delete object(s)", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) { return; }

            lock (app.JottiItems)
            {
                // ToList takes a snapshot, because removing items from the queue changes
                // SelectedItems while it is being walked.
                foreach (JottiItem ji in itemsListView.SelectedItems.OfType<JottiItem>().ToList())
                {
                    ji.CancelProcessing();
                    app.JottiItems.Remove(ji);
                    try
                    {
                        // An entry with no stream component stands for the whole file. Deleting
                        // that file also drops every other queued entry with the same FilePath,
                        // such as entries for that file's streams.
                        if (String.IsNullOrEmpty(ji.StreamComponent))
                        {
                            File.Delete(ji.FilePath);
                            foreach (JottiItem jicopy in app.JottiItems.ToList())
                            {
                                if (jicopy.FilePath == ji.FilePath)
                                {
                                    jicopy.CancelProcessing();
                                    app.JottiItems.Remove(jicopy);
                                }
                            }
                        }
                        else if (File.Exists(ji.FilePath))
                        {
                            FileSystem.DeleteAlternateDataStream(ji.FilePath, ji.StreamComponent);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error is reported for this entry only; the loop goes on with the rest
                        // of the selection.
                        MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            // Clearing the selection keeps the item-based commands from acting on entries that
            // have just been removed.
            itemsListView.SelectedIndex = -1;
        }

        private void ActionSaveForkAs_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            App app = (App)Application.Current;
            lock (app.JottiItems)
            {
                bool enable = false;
                foreach (JottiItem ji in itemsListView.SelectedItems)
                {
                    // Only enable if this is actually a fork.
                    enable |= (!String.IsNullOrEmpty(ji.StreamComponent));
                }
                e.CanExecute = enable;
            }
        }

        private void ActionSaveForkAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);
            lock (app.JottiItems)
            {
                // One save dialog opens for each fork in the selection; plain files in it are
                // skipped.
                foreach (JottiItem ji in itemsListView.SelectedItems)
                {
                    // Only save items that are actually forks.
                    if (!String.IsNullOrEmpty(ji.StreamComponent))
                    {
                        // Configure save file dialog box
                        SaveFileDialog dlg = new SaveFileDialog();
                        dlg.Title = "Save Fork As";
                        dlg.DefaultExt = ".*";
                        dlg.Filter = "All files (*.*)|*.*";
                        dlg.AddExtension = false;
                        dlg.InitialDirectory = Path.GetDirectoryName(ji.FilePath);
                        // The suggested name is the host file's path joined to the stream name
                        // with "__", which puts the copy next to the host file.
                        dlg.FileName = ji.FilePath + "__" + ji.StreamComponent;

                        // Show save file dialog box
                        bool? result = dlg.ShowDialog(this);

                        // Process save file dialog box results 
                        if (result.HasValue && result.Value)
                        {
                            // Write to new target
                            try
                            {
                                using (Stream toCopy = dlg.OpenFile())
                                {
                                    using (Stream forkStream = ji.OpenObjectStream())
                                    {
                                        // Bytes are read from the item's own stream and copied
                                        // into the file the dialog created; both streams are
                                        // disposed even if the copy throws.
                                        forkStream.CopyTo(toCopy);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        private void DeleteSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (itemsListView.SelectedItem != null);
        }

        private void DeleteSelection_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);
            lock (app.JottiItems)
            {
                // Removes entries from the queue only; unlike ActionDeleteObject_Executed, nothing
                // on disk is touched.
                foreach (JottiItem ji in itemsListView.SelectedItems.OfType<JottiItem>().ToList())
                {
                    ji.CancelProcessing();
                    app.JottiItems.Remove(ji);
                }
            }
            itemsListView.SelectedIndex = -1;
        }

        private void MoveDown_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled when the selected index is set and is not the last row. SelectedIndex is the
            // first selected row, so other rows in a multiple selection do not affect this check.
            e.CanExecute = itemsListView.SelectedIndex != -1
                        && itemsListView.SelectedIndex < (itemsListView.Items.Count - 1);
        }

        private void MoveDown_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);

            // Get indices
            List<int> indices = new List<int>();
            // Each selected object is turned back into its row index in the list view, and these
            // indices are used directly as positions in App.JottiItems.
            itemsListView.SelectedItems.OfType<object>().ToList().ForEach(o => { indices.Add(itemsListView.Items.IndexOf(o)); });
            // Sort, taking into account that resulting indices will depend on descending order.
            indices.Sort();
            // Handling the highest index first means moving one row down never shifts a selected
            // row still to be handled.
            indices.Reverse();

            // Do moves
            lock (app.JottiItems)
            {
                // Selected rows already at the bottom have no slot below them, so they stay where
                // they are, and so does each selected row right above them.
                int bottom = itemsListView.Items.Count - 1;
                // Example with 5 rows and rows 4, 3 and 1 selected: 4 is not below 4 so bottom
                // becomes 3; 3 is not below 3 so bottom becomes 2; 1 is moved to 2.
                foreach (int index in indices)
                {
                    if (index < bottom)
                    {
                        app.JottiItems.Move(index, index + 1);
                    }
                    else
                    {
                        bottom--;
                    }
                }
            }
        }

        private void MoveUp_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled when the first selected row is not already row 0.
            e.CanExecute = itemsListView.SelectedIndex > 0;
        }

        private void MoveUp_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);

            // Get indices
            List<int> indices = new List<int>();
            itemsListView.SelectedItems.OfType<object>().ToList().ForEach(o => { indices.Add(itemsListView.Items.IndexOf(o)); });
            // Sort, taking into account that resulting indices will depend on ascending order.
            indices.Sort();

            // Do moves
            lock (app.JottiItems)
            {
                // Selected rows already at the top stay there, and so does each selected row right
                // below them.
                int top = 0;
                // Example with rows 0, 1 and 3 selected: 0 is not above 0 so top becomes 1; 1 is
                // not above 1 so top becomes 2; 3 is moved to 2. The ascending order keeps earlier
                // moves from shifting rows still to be handled.
                foreach (int index in indices)
                {
                    if (index > top)
                    {
                        app.JottiItems.Move(index, index - 1);
                    }
                    else
                    {
                        top++;
                    }
                }
            }
        }

        private void OpenLocation_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (itemsListView.SelectedItem != null);
        }

        private void OpenLocation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            JottiItem item = itemsListView.SelectedItem as JottiItem;
            // Explorer's /select switch opens the containing folder with the file highlighted; the
            // path is quoted so spaces in it are kept.
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.FilePath + "\"");
        }

        private void OpenScanResults_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            JottiItem item = itemsListView.SelectedItem as JottiItem;
            if (item != null)
            {
                // Enabled only while the selected item can give a link, that is, when
                // GetLinkToScanResults returns something other than null.
                e.CanExecute = (item.GetLinkToScanResults() != null);
            }
        }

        private void OpenScanResults_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            JottiItem item = itemsListView.SelectedItem as JottiItem;
            // Process.Start hands the link to the shell, which opens it with the default handler
            // for that kind of link.
            System.Diagnostics.Process.Start(item.GetLinkToScanResults());
        }

        private void ResetItem_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Starts as disabled and becomes enabled when the first selected item that is unlocked
            // and not Inactive is found.
            e.CanExecute = false;
            foreach (JottiItem item in itemsListView.SelectedItems)
            {
                // Enable if at least one item is unlocked and not set to inactive.
                if (item._locked == null && item.State != ItemState.Inactive)
                {
                    e.CanExecute = true;
                    break;
                }
            }
        }

        private void ResetItem_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);
            bool haveReset = false;
            lock (app.JottiItems)
            {
                foreach (JottiItem item in itemsListView.SelectedItems)
                {
                    if (item._locked == null && item.State != ItemState.Inactive)
                    {
                        // The item's Done state is passed on to Reset. Locked and inactive items,
                        // which ResetItem_CanExecute does not count, are left untouched.
                        item.Reset(item.State == ItemState.Done);
                        haveReset = true;
                    }
                }
            }
            // Notification is sent only when at least one item was actually reset, and only after
            // the lock has been released.
            if (haveReset)
            {
                app.NotifyUploadThreads();
            }
        }

        private void ProcessQueue_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void ProcessQueue_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);
            // Toggles processing on and off. The same flag is cleared for good in Window_Closed.
            app.CanProcess = !app.CanProcess;
        }

        private void SettingsDialog_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void SettingsDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Owner is set so the dialog stays centred on and above this window; ShowDialog blocks
            // until the dialog is closed.
            new Settings.SettingsWindow() {
                Owner = this
            }.ShowDialog();
        }

        private void AboutDialog_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void AboutDialog_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            new AboutWindow() {
                Owner = this
            }.ShowDialog();
        }

        private void RemoveSafeItems_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = false;
            App app = (Application.Current as App);
            lock (app.JottiItems)
            {
                foreach (var ji in app.JottiItems)
                {
                    // Enabled when any unlocked item is Done, whether or not it has detections.
                    // The command can therefore be enabled and still remove nothing.
                    if (ji._locked == null && ji.State == ItemState.Done)
                    {
                        e.CanExecute = true;
                        break;
                    }
                }
            }
        }

        private void RemoveSafeItems_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App app = (Application.Current as App);
            lock (app.JottiItems)
            {
                // An item is removed when it is unlocked, Done, and either has no result or has
                // zero detections. Done items with detections stay in the queue.
                var toRemove = app.JottiItems.Where(ji =>
                {
                    return (ji._locked == null
                            && ji.State == ItemState.Done
                            && ((ji.JottiResult != null && ji.JottiResult.Detections == 0)
                                || (ji.JottiResult == null)));
                }).ToList();

                // The matches are gathered with ToList before any removal, because removing items
                // while the Where query is still enumerating the collection would throw.
                foreach (var ji in toRemove)
                {
                    app.JottiItems.Remove(ji);
                }
            }
        }

        #endregion

        #region Extended-XAML things

        private void btnSettings_SetImage(object sender)
        {
            // The orange wrench is shown while the button has the mouse over it or has keyboard
            // focus, and the plain one otherwise. A new BitmapImage is created on each call.
            if (btnSettings.IsMouseOver || btnSettings.IsKeyboardFocused)
            {
                btnSettingsImage.Source = new BitmapImage(new Uri("/JottiQ;component/images/wrench_orange.png", UriKind.Relative));
            }
            else
            {
                btnSettingsImage.Source = new BitmapImage(new Uri("/JottiQ;component/images/wrench.png", UriKind.Relative));
            }
        }

        private void btnSettings_MouseEvent(object sender, MouseEventArgs e)
        {
            // The mouse and focus handlers share this call, so the image depends on both states
            // each time, not on which event fired.
            btnSettings_SetImage(sender);
        }

        private void btnSettings_FocusEvent(object sender, RoutedEventArgs e)
        {
            btnSettings_SetImage(sender);
        }

        #endregion
    }
}
