using System.Diagnostics;
using System.Web;
using System.Web.Security;
using Elmah;

namespace MiviLin.Elmah.HttpModule
{
	/// <summary>
	/// HTTP module that taps into an application's life-time events in order to 
	/// filter unwanted errors before they get logged to subscribers that are
	/// recording actionable exceptions.
	/// </summary>
	public class O1ErrorFilterModule : ErrorFilterModule
	{
		public override void Init(HttpApplication application)
		{
			if (application == null)
			{
				Trace.Write("application was null");
				return;
			}

			// Reads MiviLin.Elmah/errorFilter, not elmah/errorFilter; if that section is absent,
			// no handlers are attached and nothing is filtered.
			ErrorFilterConfiguration config = (ErrorFilterConfiguration) System.Configuration.ConfigurationSettings.GetConfig("MiviLin.Elmah/errorFilter");
			if (config == null)
				return;

			assert = config.Assertion;

			//
			// Hook into the Error/Filtering events of each module
			// participating in the pipeline. E.g. FormsAuthenticationModule
			// throws authentication errors to indicate unauthorized status.
			//

			System.Collections.ICollection modules = HttpModuleRegistry.GetModules(application);

			// HttpModuleCollection is read by index, other collections by enumeration; both paths
			// subscribe every IExceptionFiltering module identically.
			if (modules is HttpModuleCollection)
			{
				// ASP.NET
				int count = modules.Count;
				for (int i = 0; i < count; i++)
				{
					IHttpModule module = ((HttpModuleCollection) modules).Get(i);
					IExceptionFiltering filtering = module as IExceptionFiltering;
					if (filtering != null)
					{
						filtering.Filtering +=
							new ExceptionFilterEventHandler(OnErrorModuleFiltering);
					}
				}
			}
			else
			{
				// Mono
				foreach (IHttpModule module in modules)
				{
					IExceptionFiltering filtering = module as IExceptionFiltering;
					if (filtering != null)
					{
						filtering.Filtering +=
							new ExceptionFilterEventHandler(OnErrorModuleFiltering);
					}
				}
			}
		}

	}
}
