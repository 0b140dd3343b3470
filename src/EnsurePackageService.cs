using Microsoft.VisualStudio.Shell.Interop;

namespace IxreLix
{
	// The service type a component asks for to get the package loaded.
	[System.Runtime.InteropServices.Guid("B3200E40-A83C-431E-9701-C5052B77F305")]
	public interface SID_InlineWatchEnsurePackageService { }

	public interface IInlineWatchEnsurePackage {
		int GetSomething();
	}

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
