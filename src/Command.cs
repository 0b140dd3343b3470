using System;
using System.ComponentModel.Design;
using System.Security.Policy;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Microsoft.VisualStudio.Shell;
using Debug = System.Diagnostics.Debug;
using Task = System.Threading.Tasks.Task;

namespace IxreLix
{
    /// <summary>
    /// Command handler
    /// </summary>
    internal sealed class Command
    {
        /// <summary>
        /// Command ID.
        /// </summary>
        public const int IxreLixConfigure = 0x0100;
        public const int IxreLixToggleDisplay = 0x0101;


        /// <summary>
        /// Command menu group (command set GUID).
        /// </summary>
        public static readonly Guid MenuGroup = new Guid("5ef5ee13-b0db-4e51-be18-3c39661709b1");

        /// <summary>
        /// VS Package that provides this command, not null.
        /// </summary>
        private readonly Microsoft.VisualStudio.Shell.Package package;

        /// <summary>
        /// Gets the instance of the command.
        /// </summary>
        public static Command Instance
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the service provider from the owner package.
        /// </summary>
        private IServiceProvider ServiceProvider => package;

        /// <summary>
        /// Initializes a new instance of the <see cref="Command"/> class.
        /// Adds our command handlers for menu (commands must exist in the command table file)
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        private Command(Microsoft.VisualStudio.Shell.Package package)
        {
            if (package == null)
                throw new ArgumentNullException("package");

            this.package = package;

            // After an emergency stop the handlers are never added, so neither menu item is wired
            // to this class.
            if (CrashDialog.emergencyStop)
                return;

            // Failures here are reported as non-fatal and not rethrown, so the constructor still
            // completes and Initialize still sets Instance.
            try
            {
                OleMenuCommandService commandService = ServiceProvider.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;

                // A null result from the cast is only logged, and both commands are then left
                // unregistered.
                if (commandService != null)
                {
                    Logger.Log("Adding commands...");

                    var menuCommandID = new CommandID(MenuGroup, IxreLixToggleDisplay);

                    var menuItem = new OleMenuCommand(this.OnIxreLixEnableDisable, menuCommandID);

                    commandService.AddCommand(menuItem);

                    // The checkmark is read from Settings.isEnabled each time the menu is queried,
                    // so it follows the setting however it was changed.
                    menuItem.BeforeQueryStatus += (sender, evt) =>
                    {
                        // Once an emergency stop is set, settings are no longer read and the
                        // checkmark stays as it was.
                        if (CrashDialog.emergencyStop)
                            return;

                        try
                        {
                            (sender as OleMenuCommand).Checked = Settings.isEnabled;
                        }
                        catch (Exception e)
                        {
                            CrashDialog.ShowCrashDialog_NonFatal(e);
                        }
                    };

                    menuCommandID = new CommandID(MenuGroup, IxreLixConfigure);

                    menuItem = new OleMenuCommand(this.OnIxreLixConfigure, menuCommandID);

                    commandService.AddCommand(menuItem);
                    
                    Logger.Log("Adding commands finished.");
                }
                else
                {
                    Logger.Log("Failed to find command service");
                }
            }
            catch (Exception e)
            {
                CrashDialog.ShowCrashDialog_NonFatal(e);
            }
        }

        /// <summary>
        /// Initializes the singleton instance of the command.
        /// </summary>
        /// <param name="package">Owner package, not null.</param>
        public static void Initialize(Microsoft.VisualStudio.Shell.Package package)
        {
            // Each call replaces Instance with a new handler, and a null package throws.
            Instance = new Command(package);
        }


        /// <summary>
        /// Shows the configuration form when the configure item is clicked.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event args.</param>
        private void OnIxreLixConfigure(object sender, EventArgs e)
        {
            Logger.Log("OnIxreLixConfigure...");
            ConfigForm.ShowConfigForm();
            Logger.Log("OnIxreLixConfigure finished.");
        }


        /// <summary>
        /// Toggles the inline watch display when the toggle item is clicked.
        /// </summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event args.</param>
        private void OnIxreLixEnableDisable(object sender, EventArgs e)
        {
            Logger.Log("OnIxreLixEnableDisable...");
            // Nothing is toggled when emergencyStopWithWarning returns true. Loading first makes
            // the flip act on the stored value rather than the in-memory one, and Save then
            // persists the new state.
            if (!CrashDialog.emergencyStopWithWarning())
            {
                Settings.Load();
                Settings.SetEnabled(!Settings.isEnabled);
                Settings.Save();
            }
            Logger.Log("OnIxreLixEnableDisable finished.");
        }
    }
}
