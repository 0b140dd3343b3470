/*
 * Starts the package as Visual Studio would, then checks two things: that its two menu commands
 * are registered, and that the toggle command writes the enabled flag to the settings XML and sets
 * its checkmark from it. StartPackage and Find are shared with the dialog tests, which open
 * commands the same way. The assembly attribute turns off parallel test runs, because the tests in
 * this assembly share static Settings fields, the settings file and registry values.
 */
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Shell;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxreLix.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// The file the package saves settings to, under the user's application data folder; other
        /// test classes read it through this field.
        /// </summary>
        internal static readonly string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxreLix", "IxreLixSettings.xml");

        /// <summary>
        /// Creates the package and runs its Initialize as Visual Studio does once it has sited it.
        /// </summary>
        internal static IMenuCommandService StartPackage()
        {
            var package = new IxreLixPackage();
            // Initialize is a non-public instance method of the Package base class, so it is found
            // and called through reflection with no arguments.
            typeof(Package).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(package, null);
            return (IMenuCommandService)((IServiceProvider)package).GetService(typeof(IMenuCommandService));
        }

        internal static MenuCommand Find(IMenuCommandService commands, int id)
        {
            return commands.FindCommand(new CommandID(Command.MenuGroup, id));
        }

        [Fact]
        public void InitializeRegistersBothCommands()
        {
            var commands = StartPackage();
            Assert.NotNull(Find(commands, Command.IxreLixConfigure));
            Assert.NotNull(Find(commands, Command.IxreLixToggleDisplay));
        }

        [Fact]
        public void ToggleFlipsTheSavedSettingAndTheCheckmarkFollows()
        {
            var toggle = (OleMenuCommand)Find(StartPackage(), Command.IxreLixToggleDisplay);
            bool before = Settings.isEnabled;

            toggle.Invoke();

            // bool.ToString gives "True" or "False", so it is lowercased to match the XML text the
            // settings file holds.
            Assert.Contains("<isEnabled>" + (!before).ToString().ToLower() + "</isEnabled>", File.ReadAllText(settingsFile));
            int status = toggle.OleStatus; // runs BeforeQueryStatus, as the menu does
            Assert.Equal(!before, toggle.Checked);
            // The second toggle puts the flag back, so later tests see the same saved value this
            // test started with.
            toggle.Invoke();
            Assert.Contains("<isEnabled>" + before.ToString().ToLower() + "</isEnabled>", File.ReadAllText(settingsFile));
        }
    }
}
