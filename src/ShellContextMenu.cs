using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Security.Principal;

namespace JottiQ
{
	/// <summary>
	/// Registers or removes the Explorer context-menu handler. HKLM is used when a
	/// MachineInstallation marker file sits beside the executable, and HKCU otherwise.
	/// </summary>
	public class ShellContextMenu
	{
		/// <summary>
		/// Registry path for the Jotti Qu+e context drop-handler (COM).
		/// </summary>
		private const string _comRegistrationKeyPath = @"Software\Classes\CLSID\{074578F4-0C9C-4EC9-BC93-D73754B0355E}";
		/// <summary>
		/// Singleton
		/// </summary>
		private static ShellContextMenu instance;

		#region Properties

		/// <summary>
		/// Return whether Qu+e is installed, or set whether it should be installed.
		/// </summary>
		public static bool Installed
		{
			get
			{
				return IsInstalled();
			}
			set
			{
				ChangeInstalled(value);
			}
		}
		/// <summary>
		/// Return the directory path which the executable is installed into.
		/// </summary>
		private static string InstallDirectory
		{
			get
			{
				var filename = Assembly.GetExecutingAssembly().Location;
				var path = Path.GetDirectoryName(filename);
				// The trailing backslash lets file names be appended directly, as in "C:\app\" +
				// "Jqcm32.dll".
				if (!path.EndsWith(@"\"))
				{
					path += @"\";
				}

				return path;
			}
		}
		/// <summary>
		/// Retrieve true if Qu+e is to be installed machine-wide, otherwise locally whether per-user.
		/// </summary>
		public static bool MachineInstall
		{
			get
			{
				// Only the presence of this marker file decides machine-wide scope.
				var file = InstallDirectory + "MachineInstallation";
				return File.Exists(file);
			}
		}

		public static ShellContextMenu Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new ShellContextMenu();
				}
				return instance;
			}
		}

		#endregion

		#region Constructor

		public ShellContextMenu()
		{
		}

		#endregion


		#region Public Static Methods

		/// <summary>
		/// Figure out if the COM registration for the context menu exists.
		/// </summary>
		/// <returns></returns>
		private static bool IsInstalled()
		{
			const string ctxMenuKeyName = @"Software\Classes\AllFileSystemObjects\shellex\ContextMenuHandlers\JQcm";
			var assocKey = MachineInstall ? Registry.LocalMachine : Registry.CurrentUser;

			// The key merely existing counts as installed. It is closed at once, and only the null
			// check is used afterwards.
			var key = assocKey.OpenSubKey(ctxMenuKeyName);
			if (key != null)
				key.Close();

			return (key != null);
		}
		/// <summary>
		/// Adjust the COM registration status, and elevate if needed.
		/// </summary>
		/// <param name="install">If true, install; if false, uninstall.</param>
		private static void ChangeInstalled(bool install)
		{
			// Does nothing when the requested state already holds.
			if (IsInstalled() == install)
				return;

			string args = install ? "-installcontextmenu" : "-uninstallcontextmenu";

			try
			{
				// Relaunches this executable with a switch instead of writing the registry here.
				// "runas" asks for elevation in machine scope. It does not wait, and errors, such
				// as a declined elevation prompt, are swallowed, so Installed can report the old
				// state right afterwards.
				var info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, args);
				info.Verb = MachineInstall ? "runas" : "";
				Process.Start(info);
			}
			catch { }
		}
		/// <summary>
		/// Register this executable as the COM local server for the drop target.
		/// </summary>
		private static void RegisterDropTargetCLSID()
		{
			var rootKey = MachineInstall ? Registry.LocalMachine : Registry.CurrentUser;
			// The default value of LocalServer32 points COM at the entry assembly.
			using(var key = rootKey.CreateSubKey(_comRegistrationKeyPath + @"\LocalServer32"))
				key.SetValue(null, Assembly.GetEntryAssembly().Location);
		}
		private static void UnregisterDropTargetCLSID()
		{
			var rootKey = MachineInstall ? Registry.LocalMachine : Registry.CurrentUser;
			// Passing false means no exception if the key is already gone.
			rootKey.DeleteSubKeyTree(_comRegistrationKeyPath, false);
		}

		private static void RegServer(string dll, bool install)
		{
			// Build the regsvr32 arguments.
			string args = (install ? "" : "/u ") + "/s \"" + dll + "\"";

			// Execute regsvr32.
			Process proc = Process.Start("regsvr32.exe", args);
			// Waiting keeps the two DLL registrations sequential and finished before the process
			// exits.
			proc.WaitForExit();
			proc.Close();
		}

		/// <summary>
		/// Capture commands line to install or uninstall the context menu
		/// </summary>
		/// <param name="arg"></param>
		/// <returns></returns>
		public static bool InternalCommand( string arg )
		{
			// Installation and removal of the DLL registration.
			if (string.Equals(arg, "-installcontextmenu", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(arg, "-uninstallcontextmenu", StringComparison.OrdinalIgnoreCase))
			{
				// Make sure we have administrator privileges to continue - should already caught in calling method.
				if (!MachineInstall || new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))
				{
					bool install = string.Equals(arg, "-installcontextmenu", StringComparison.OrdinalIgnoreCase);
					var assemblyDir = InstallDirectory;

					// Load or unload the context menu handler dll.
					if(install)
						RegisterDropTargetCLSID();

					RegServer(assemblyDir + "Jqcm32.dll", install);
					RegServer(assemblyDir + "Jqcm64.dll", install);

					if (!install)
					{
						UnregisterDropTargetCLSID();
					}
				}
				else
				{
					System.Windows.MessageBox.Show("Administrator privileges are required to register the file context menu.",
						"Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
				}

				// The process ends here in both branches, so these switches never reach the normal
				// UI.
				Environment.Exit(0);
				return true;
			}
			return false;
		}

		#endregion
	}
}
