/*
 * Defines the package class that the shell loads. On initialization it sets up the menu commands
 * and publishes a service object. Alongside it sits a marshalable struct that pairs a string
 * moniker with a position.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;

namespace IxreLix
{
    /// <summary>
    /// Sequential layout with 8-byte packing and BSTR marshalling fixes the native shape, so the
    /// fields must keep this order and these types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 8)]
    public struct DataTipIdentity
    {
        [MarshalAs(UnmanagedType.BStr)]
        public string moniker;
        public uint position;
    }

    /// <summary>
    /// The class Visual Studio loads: it registers the menu commands and offers the service that
    /// gets it loaded.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [Guid(IxreLixPackageGuids.PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideService(typeof(SID_InlineWatchEnsurePackageService))]
    public sealed class IxreLixPackage : Package
    {
        /// <summary>
        /// base.Initialize runs first so the package's service container is ready before commands
        /// and services are added to it.
        /// </summary>
        protected override void Initialize()
        {
            base.Initialize();
            Command.Initialize(this);
            ((IServiceContainer)this).AddService(typeof(SID_InlineWatchEnsurePackageService), new EnsurePackageService(), true);
        }
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1649:FileHeaderFileNameDocumentationMustMatchTypeName", Justification = "Putting GUIDs here for convenience.")]
    internal static class IxreLixPackageGuids
    {
        /// <summary>
        /// Referenced by the Guid attribute on the package class, so it is the identity under which
        /// the package is registered.
        /// </summary>
        public const string PackageGuidString = "0b2efb7e-aca0-4643-a2f5-9faece3c309a";
    }
}
