/*
 * Defines the application's routed UI commands as shared static instances, each with a menu label,
 * a name and CustomCommands as owner type, and binds keyboard shortcuts to most of them. The
 * static constructor builds every command and then adds its gestures, so any later read of a
 * property finds a ready command. Windows and menus refer to these instances, and a key press
 * raises a command only where a matching CommandBinding lies on the focused element's route.
 */
using System.Windows.Input;

namespace JottiQ {
    public static class CustomCommands {
        /// <summary>
        /// The runtime runs this once, before the first access to any property below, so the
        /// commands exist before any gesture is added to them.
        /// </summary>
        static CustomCommands() {
            // The first argument becomes the command's Text, which menu items bound to the command
            // can show as their header. The second is its Name.
            AddFiles = new RoutedUICommand("Add file(s)...", "AddFiles", typeof(CustomCommands));
            // ActionsMenu is the only command here that gets no gesture below.
            ActionsMenu = new RoutedUICommand("Actions", "Actions", typeof(CustomCommands));
            ActionDeleteObject = new RoutedUICommand("Delete object(s)...", "ActionDeleteObject", typeof(CustomCommands));
            ActionSaveForkAs = new RoutedUICommand("Save fork(s) As...", "ActionSaveForkAs", typeof(CustomCommands));
            MoveDown = new RoutedUICommand("Move Down", "MoveDown", typeof(CustomCommands));
            MoveUp = new RoutedUICommand("Move Up", "MoveUp", typeof(CustomCommands));
            ProcessQueue = new RoutedUICommand("Process Queue", "ProcessQueue", typeof(CustomCommands));
            SettingsDialog = new RoutedUICommand("Settings...", "SettingsDialog", typeof(CustomCommands));
            OpenLocation = new RoutedUICommand("Open File Location", "OpenLocation", typeof(CustomCommands));
            OpenScanResults = new RoutedUICommand("Open Scan Results", "OpenScanResults", typeof(CustomCommands));
            ResetItem = new RoutedUICommand("Reset Item", "ResetItem", typeof(CustomCommands));
            AboutDialog = new RoutedUICommand("About", "AboutDialog", typeof(CustomCommands));
            RemoveSafeItems = new RoutedUICommand("Remove safe items", "RemoveSafeItems", typeof(CustomCommands));

            // Each gesture added here raises its command when pressed, so Alt+A invokes AddFiles.
            AddFiles.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Alt));
            // Delete is shared: Shift+Delete raises ActionDeleteObject, while Alt+Delete raises
            // RemoveSafeItems.
            ActionDeleteObject.InputGestures.Add(new KeyGesture(Key.Delete, ModifierKeys.Shift));
            ActionSaveForkAs.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Alt));
            MoveDown.InputGestures.Add(new KeyGesture(Key.Down, ModifierKeys.Alt));
            MoveUp.InputGestures.Add(new KeyGesture(Key.Up, ModifierKeys.Alt));
            // F5, F6, F4 and F12 need no modifier key.
            ProcessQueue.InputGestures.Add(new KeyGesture(Key.F5));
            SettingsDialog.InputGestures.Add(new KeyGesture(Key.F6));
            // Return and Back are bound with no modifier.
            OpenLocation.InputGestures.Add(new KeyGesture(Key.Return));
            OpenScanResults.InputGestures.Add(new KeyGesture(Key.F4));
            ResetItem.InputGestures.Add(new KeyGesture(Key.Back));
            RemoveSafeItems.InputGestures.Add(new KeyGesture(Key.Delete, ModifierKeys.Alt));
            AboutDialog.InputGestures.Add(new KeyGesture(Key.F12));
        }

        /// <summary>
        /// The setters are private, so only the static constructor assigns these commands.
        /// </summary>
        public static RoutedUICommand AddFiles { get; private set; }
        public static RoutedUICommand MoveDown { get; private set; }
        public static RoutedUICommand MoveUp { get; private set; }
        public static RoutedUICommand ProcessQueue { get; private set; }
        public static RoutedUICommand SettingsDialog { get; private set; }
        public static RoutedUICommand OpenLocation { get; private set; }
        public static RoutedUICommand OpenScanResults { get; private set; }
        public static RoutedUICommand ActionsMenu { get; private set; }
        public static RoutedUICommand ActionDeleteObject { get; private set; }
        public static RoutedUICommand ActionSaveForkAs { get; private set; }
        public static RoutedUICommand ResetItem { get; private set; }
        public static RoutedUICommand AboutDialog { get; private set; }
        public static RoutedUICommand RemoveSafeItems { get; private set; }
    }


}
