using System.Reflection;
using System.Windows;
using JottiQ.Utility;

namespace JottiQ
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            AssemblyName name = Assembly.GetExecutingAssembly().GetName();
            Title = "About " + name.Name;
            nameLabel.Text = name.Name;
            versionLabel.Text = "Version " + name.Version.ToString(3);
        }

        private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            Updater.CheckForUpdates(true);
        }
    }
}
