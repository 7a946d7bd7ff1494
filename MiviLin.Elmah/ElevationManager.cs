using System;
using System.Security.Principal;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace MiviLin.Elmah
{
	/// <summary>
	/// Runs code in the ASP.NET process context on behalf of the ASP.NET 
	/// system principal.
	/// 
	/// http://aspnet.4guysfromrolla.com/articles/111206-1.aspx
	/// 
	/// This class reverts ASP.NET impersonation (if set in the Web.Config file)
	/// and restores it when disposed.
	/// </summary>
	internal class ElevationManager : IDisposable
	{
		/// <summary>
		/// Identity captured before reverting; Dispose re-impersonates it, so its lifetime spans
		/// the object's.
		/// </summary>
		WindowsIdentity impersonatedUserIdentity = null;

		public ElevationManager()
		{
			SuspendImpersonation();
		}


		#region IDisposable Members

		public void Dispose()
		{
			ResumeImpersonation();
		}

		#endregion

		public void SuspendImpersonation()
		{
			// Captured even when already system, so Dispose then re-impersonates this same
			// identity.
			impersonatedUserIdentity = WindowsIdentity.GetCurrent();

			//already running in elevated security
			if(impersonatedUserIdentity!=null && impersonatedUserIdentity.IsSystem)
				return;

			// Drops the thread's impersonation token; on failure the constructor throws, so no
			// using block gets to Dispose.
			bool elevationSucceeded = Win32API.RevertToSelf();
			if (!elevationSucceeded)
				throw new System.Security.SecurityException();
            
			WindowsIdentity wi = WindowsIdentity.GetCurrent();
			if(wi!=null)
				wi.Impersonate();
		}

		public void ResumeImpersonation()
		{
			if (impersonatedUserIdentity != null)
			{
				impersonatedUserIdentity.Impersonate();
				// Cleared so a second Dispose does nothing.
				impersonatedUserIdentity = null;
			}
		}
	}
}
