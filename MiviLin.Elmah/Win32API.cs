/*
 * Imports RevertToSelf, which ElevationManager calls to drop impersonation, throwing on failure.
 */
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;

namespace MiviLin.Elmah
{
	/// <summary>
	/// Win32 API invocation class
	/// </summary>
	internal class Win32API
	{
		[DllImport("advapi32.dll")]
		public static extern bool RevertToSelf();
	}
}
