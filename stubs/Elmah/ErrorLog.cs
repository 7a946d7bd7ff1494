// ELMAH replacement (stubs/), written from its callers in MiviLin.Elmah: the logs an Error is written to.
using System;
using System.Collections;
using System.IO;
using System.Web;

namespace Elmah
{
	/// <summary>
	/// A place errors are logged to; Log returns the new error's id.
	/// </summary>
	public abstract class ErrorLog
	{
		public abstract string Log(Error error);

		public virtual string ApplicationName
		{
			get { return HttpRuntime.AppDomainAppVirtualPath ?? string.Empty; }
		}
	}

	/// <summary>
	/// A log whose errors are XML files in the folder LogPath; "~/" stands for the site's folder.
	/// </summary>
	public abstract class XmlFileErrorLog : ErrorLog
	{
		private readonly string _logPath;

		protected XmlFileErrorLog(string logPath)
		{
			if (string.IsNullOrEmpty(logPath))
				throw new ArgumentException("The log path is missing.", "logPath");

			if (logPath.StartsWith("~/") || logPath.StartsWith(@"~\"))
				logPath = Path.Combine(HttpRuntime.AppDomainAppPath, logPath.Substring(2).Replace('\\', '/'));

			Directory.CreateDirectory(logPath);
			_logPath = logPath;
		}

		protected XmlFileErrorLog(IDictionary config) : this(config == null ? null : (string)config["logPath"])
		{
		}

		public string LogPath
		{
			get { return _logPath; }
		}
	}

	/// <summary>
	/// The log used when no log is configured: it keeps nothing and gives each error a new id.
	/// </summary>
	public class MemoryErrorLog : ErrorLog
	{
		public override string Log(Error error)
		{
			// This keeps nothing, unlike ELMAH's MemoryErrorLog, which holds recent errors in
			// memory.
			return Guid.NewGuid().ToString();
		}
	}
}
