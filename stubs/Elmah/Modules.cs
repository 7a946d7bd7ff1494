// ELMAH replacement (stubs/), written from its callers in MiviLin.Elmah (009): the HTTP modules that log an
// application's unhandled errors and dismiss those an assertion matches.
using System;
using System.Collections;
using System.Configuration;
using System.Web;
using Elmah.Assertions;

namespace Elmah
{
	public delegate void ExceptionFilterEventHandler(object sender, ExceptionFilterEventArgs args);

	public class ExceptionFilterEventArgs : EventArgs
	{
		private readonly Exception _exception;
		private readonly object _context;
		private bool _dismissed;

		public ExceptionFilterEventArgs(Exception e, object context)
		{
			if (e == null)
				throw new ArgumentNullException("e");

			_exception = e;
			_context = context;
		}

		public Exception Exception
		{
			get { return _exception; }
		}

		public object Context
		{
			get { return _context; }
		}

		public bool Dismissed
		{
			get { return _dismissed; }
		}

		public void Dismiss()
		{
			_dismissed = true;
		}
	}

	/// <summary>
	/// A module whose errors other modules may dismiss before they are logged.
	/// </summary>
	public interface IExceptionFiltering
	{
		event ExceptionFilterEventHandler Filtering;
	}

	public static class HttpModuleRegistry
	{
		public static ICollection GetModules(HttpApplication application)
		{
			if (application == null)
				throw new ArgumentNullException("application");

			return application.Modules;
		}
	}

	/// <summary>
	/// Logs every unhandled exception of the application to ErrorLog, unless a Filtering handler dismisses it.
	/// </summary>
	public class ErrorLogModule : IHttpModule, IExceptionFiltering
	{
		public event ExceptionFilterEventHandler Filtering;

		public virtual void Init(HttpApplication application)
		{
			application.Error += new EventHandler(OnError);
		}

		public virtual void Dispose()
		{
		}

		protected virtual ErrorLog ErrorLog
		{
			get { return SimpleServiceProviderFactory.CreateFromConfigSection("elmah/errorLog") as ErrorLog ?? new MemoryErrorLog(); }
		}

		protected virtual void OnError(object sender, EventArgs args)
		{
			HttpApplication application = (HttpApplication)sender;
			LogException(application.Server.GetLastError(), application.Context);
		}

		protected virtual void LogException(Exception e, HttpContext context)
		{
			ExceptionFilterEventArgs args = new ExceptionFilterEventArgs(e, context);
			OnFiltering(args);
			if (!args.Dismissed)
				ErrorLog.Log(new Error(e, context));
		}

		protected virtual void OnFiltering(ExceptionFilterEventArgs args)
		{
			ExceptionFilterEventHandler handler = Filtering;
			if (handler != null)
				handler(this, args);
		}
	}

	/// <summary>
	/// Dismisses the errors of the IExceptionFiltering modules that the configured assertion matches.
	/// </summary>
	public class ErrorFilterModule : IHttpModule
	{
		protected IAssertion assert;

		public virtual void Init(HttpApplication application)
		{
			ErrorFilterConfiguration config = (ErrorFilterConfiguration)ConfigurationSettings.GetConfig("elmah/errorFilter");
			if (config == null)
				return;

			assert = config.Assertion;
			HttpModuleCollection modules = (HttpModuleCollection)HttpModuleRegistry.GetModules(application);
			for (int i = 0; i < modules.Count; i++)
			{
				IExceptionFiltering filtering = modules.Get(i) as IExceptionFiltering;
				if (filtering != null)
					filtering.Filtering += new ExceptionFilterEventHandler(OnErrorModuleFiltering);
			}
		}

		public virtual void Dispose()
		{
		}

		protected virtual void OnErrorModuleFiltering(object sender, ExceptionFilterEventArgs args)
		{
			if (assert != null && assert.Test(args))
				args.Dismiss();
		}
	}
}
