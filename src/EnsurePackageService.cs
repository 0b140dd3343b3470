using Microsoft.VisualStudio.Shell.Interop;

namespace IxreLix
{
	// Proxy package service implementation
	// https://docs.microsoft.com/en-us/visualstudio/extensibility/internals/package-loading-and-fire-and-forget-components?view=vs-2019 #package-loading-and-fire-and-forget-components @ The approach
	internal class EnsurePackageService : SID_InlineWatchEnsurePackageService, IInlineWatchEnsurePackage {
		/// <summary>
		/// Returns a constant value. Calling the service only needs to get the package loaded.
		/// </summary>
		public int GetSomething() {
			return 1;
		}
	}
}
