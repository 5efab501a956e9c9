using System.Windows;

namespace JottiQ.Settings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml. Nothing changes until OK; Cancel just closes.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            showPathsCheckBox.IsChecked = Properties.Settings.Default.ShowPathsInQueue;
            // Reads the shell's current state, not a saved setting.
            contextMenuCheckBox.IsChecked = ShellContextMenu.Installed;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.ShowPathsInQueue = (showPathsCheckBox.IsChecked == true);
            // Saved before the context menu changes, so the path setting is kept even if that
            // change throws.
            Properties.Settings.Default.Save();
            ShellContextMenu.Installed = (contextMenuCheckBox.IsChecked == true);
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
