/*
 * Registers two menu commands in the package's command set: a display toggle whose check mark
 * follows Settings.isEnabled, and a configure command that opens the config form. Initialize
 * builds the single Instance, whose constructor finds the menu command service through the package
 * acting as service provider. A null package throws, while an emergency stop or a missing service
 * leaves the commands unregistered. Exceptions during registration or status queries are reported
 * through the non-fatal crash dialog rather than propagated.
 */
using EnvDTE80;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using System;
using System.Web;
using Thread = System.Threading.Thread;

using System.ComponentModel.Design;

namespace IxreLix
{
	internal sealed class InlineWatchCommands {
		/// <summary>
		/// Each ID, paired with CommandSet, forms the CommandID that one menu item is bound to
		/// below.
		/// </summary>
		public const int IxreLixConfigure = 0x0100;

		public const int IxreLixToggleDisplay = 0x0101;

		public static readonly Guid CommandSet = new Guid("EA649FDC-7B99-459C-BF56-3358CE78960E");

		private readonly Package package;

		private InlineWatchCommands(Package package) {
			if (package == null)
				throw new ArgumentNullException("package");

			this.package = package;

			// The package is stored before this check, so under an emergency stop the object
			// exists but adds no commands.
			if (CrashDialog.emergencyStop)
				return;

			try
			{
				// https://docs.microsoft.com/en-us/visualstudio/extensibility/how-to-add-an-item-to-a-menu-using-a-command?view=vs-2019
				var commandService = this.ServiceProvider.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
				// The as-cast yields null when the service is absent or of another type; then only
				// a log line is written.
				if (commandService != null)
				{
					Logger.Log("Storing commmand for display toggle");
					var menuCommandID = new CommandID(CommandSet, InlineWatchCommands.IxreLixToggleDisplay);
					var menuItem = new OleMenuCommand(this.OnToggleDisplay, menuCommandID);
					commandService.AddCommand(menuItem);
					// The check mark is refreshed every time the menu is shown, so it follows
					// Settings.isEnabled even when that value is changed elsewhere.
					menuItem.BeforeQueryStatus += (sender, evt) => {
						if (CrashDialog.emergencyStop)
							return;
						
						try {
							((OleMenuCommand)sender).Checked = Settings.isEnabled;
						} catch (Exception ex) {
							CrashDialog.ShowCrashDialog_NonFatal(ex);
						}
					};
					// The variables are reused for the second command, which gets no
					// BeforeQueryStatus handler and so never shows a check state.
					menuCommandID = new CommandID(CommandSet, InlineWatchCommands.IxreLixConfigure);
					menuItem = new OleMenuCommand(this.OnConfigure, menuCommandID);
					commandService.AddCommand( menuItem );
					Logger.Log("Stored command for display toggle");
				}
				else Logger.Log("Discarded command for display toggle");
			}
			catch (Exception ex)
			{
				CrashDialog.ShowCrashDialog_NonFatal(ex);
			}
		}

		public static InlineWatchCommands Instance {
			get;
			private set;
		}

		private IServiceProvider ServiceProvider {
			get {
				// Package implements IServiceProvider, so the package itself answers service
				// requests.
				return this.package;
			}
		}

		public static void Initialize(Package package) {
			// Calling Initialize again replaces Instance and runs the registration again.
			Instance = new InlineWatchCommands(package);
		}

		private void OnConfigure(object sender, EventArgs e) {
			Logger.Log("Configure IxreLix clicked");
			ConfigForm.ShowConfigForm();
			Logger.Log("Configure IxreLix clicked");
		}
		private void OnToggleDisplay(object sender, EventArgs e) {
			Logger.Log("Toggle IxreLix clicked");
			// The display is toggled only when CrashDialog.emergencyStopWithWarning() returns false. Load and Save are
			// called around the flip.
			if (!CrashDialog.emergencyStopWithWarning()) {
				// Reloading first makes the flip start from the stored settings, and Save persists
				// the inverted value.
				Settings.Load();
				Settings.SetEnabled(!Settings.isEnabled);
				Settings.Save();
			}
			Logger.Log("Toggle IxreLix clicked");
		}
	}
}
