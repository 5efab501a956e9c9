using System.Windows;
using System.Windows.Controls;
using JottiQ.Utility;

namespace JottiQ {
	/// <summary>
	/// Interaction logic for RequestingDataWindow.xaml
	/// </summary>
	public partial class RequestingDataWindow : Window {
		/// <summary>
		/// The reason text is shown as soon as the window is built.
		/// </summary>
		public RequestingDataWindow(string reason) {
			InitializeComponent();
			UpdateReason(reason);
		}

		/// <summary>
		/// Set the reason text-bookend to the specified reason.
		/// </summary>
		/// <param name="reason">Reason the Window is open and to display.</param>
		public void UpdateReason(string reason)
		{
			reasonLabel.Text = "Reason: " + reason;
		}

		/// <summary>
		/// Runs once the native window exists, so changes that need the window handle can apply.
		/// </summary>
		protected override void OnSourceInitialized(System.EventArgs e) {
			base.OnSourceInitialized(e);
			DialogHelper.RemoveWindowIcon(this);
		}

		/// <summary>
		/// Load image from Uri into the window.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Loads lookup.ico from the application's resources through a pack URI when the window
			// finishes loading.
			var icon = ImageHelper.CreateBitmapFrameFromUri(new System.Uri("pack://application:,,,/lookup.ico", System.UriKind.Absolute));
			iconImage.Source = icon;
		}
	}
}
