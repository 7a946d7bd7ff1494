// ELMAH replacement (stubs/), written from its callers in MiviLin.Elmah: the HTTP modules that log an
// application's unhandled errors and dismiss those an assertion matches.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Web;
using Elmah.Assertions;

namespace Elmah
{
	public delegate void ExceptionFilterEventHandler(object sender, ExceptionFilterEventArgs args);

	public class ExceptionFilterEventArgs : EventArgs
	{
		private readonly Exception _exception;
		private bool _dismissed;

		/// <summary>
		/// The context argument is dropped, while ELMAH keeps it as the Context property.
		/// </summary>
		public ExceptionFilterEventArgs(Exception e, object context)
		{
			if (e == null)
				throw new ArgumentNullException("e");

			_exception = e;
		}

		public Exception Exception
		{
			get { return _exception; }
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

	/// <summary>
	/// The modules of an application. Mono's HttpApplication.Modules is still empty while the modules' Init runs,
	/// so the modules of this library register themselves there and are handed out instead.
	/// </summary>
	public static class HttpModuleRegistry
	{
		private static readonly ConditionalWeakTable<HttpApplication, ArrayList> _registered = new ConditionalWeakTable<HttpApplication, ArrayList>();

		internal static void Register(HttpApplication application, IHttpModule module)
		{
			ArrayList modules = _registered.GetOrCreateValue(application);
			lock (modules)
				modules.Add(module);
		}

		public static ICollection GetModules(HttpApplication application)
		{
			if (application == null)
				throw new ArgumentNullException("application");

			if (application.Modules.Count > 0)
				return application.Modules;

			ArrayList modules = _registered.GetOrCreateValue(application);
			lock (modules)
				return (ICollection)modules.Clone();
		}
	}

	/// <summary>
	/// Hands every unhandled exception of the application to LogException; the subclass (O1ErrorLogModule) logs it
	/// to its ErrorLog unless a Filtering handler dismisses it.
	/// </summary>
	public abstract class ErrorLogModule : IHttpModule, IExceptionFiltering
	{
		public event ExceptionFilterEventHandler Filtering;

		public virtual void Init(HttpApplication application)
		{
			HttpModuleRegistry.Register(application, this);
			application.Error += new EventHandler(OnError);
		}

		public virtual void Dispose()
		{
		}

		protected abstract ErrorLog ErrorLog { get; }

		protected virtual void OnError(object sender, EventArgs args)
		{
			HttpApplication application = (HttpApplication)sender;
			LogException(application.Server.GetLastError(), application.Context);
		}

		protected abstract void LogException(Exception e, HttpContext context);

		protected virtual void OnFiltering(ExceptionFilterEventArgs args)
		{
			ExceptionFilterEventHandler handler = Filtering;
			if (handler != null)
				handler(this, args);
		}
	}

	/// <summary>
	/// Dismisses the errors of the IExceptionFiltering modules that the assertion matches; Init is left to the
	/// subclass (O1ErrorFilterModule), which reads the assertion and hooks OnErrorModuleFiltering.
	/// </summary>
	public abstract class ErrorFilterModule : IHttpModule
	{
		protected IAssertion assert;

		public abstract void Init(HttpApplication application);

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
