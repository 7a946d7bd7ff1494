using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// Serves examples/ErrorLogSite on port 8085 with scripts/serve-site.sh, unless it already answers there.
	/// </summary>
	public class ErrorLogSiteFixture : IDisposable
	{
		public const string BaseUrl = "http://127.0.0.1:8085/";
		private readonly bool _started;

		public ErrorLogSiteFixture()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "MiviLin.sln")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			SiteFolder = Path.Combine(root, "examples", "ErrorLogSite");
			ErrorFolder = Path.Combine(SiteFolder, "App_Data", "errors");
			ScriptPath = Path.Combine(root, "scripts", "serve-site.sh");

			if (Get("").StatusCode == 0)
			{
				Run("start " + SiteFolder + " 8085");
				_started = true;
			}
		}

		public string SiteFolder { get; private set; }
		public string ErrorFolder { get; private set; }
		private string ScriptPath { get; set; }

		public void Dispose()
		{
			if (_started)
				Run("stop 8085");
		}

		/// <summary>
		/// One request, redirects not followed: status code (0 when nothing answers), Location and body.
		/// </summary>
		public static Reply Get(string path)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
			request.AllowAutoRedirect = false;
			request.Timeout = 60000;
			try
			{
				using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
					return new Reply(response);
			}
			catch (WebException e)
			{
				return e.Response == null ? new Reply(null) : new Reply((HttpWebResponse)e.Response);
			}
		}

		private void Run(string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo("bash", ScriptPath + " " + arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException("serve-site.sh " + arguments + " failed");
			}
		}

		public class Reply
		{
			public Reply(HttpWebResponse response)
			{
				if (response == null)
					return;
				StatusCode = (int)response.StatusCode;
				Location = response.Headers["Location"];
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
					Body = reader.ReadToEnd();
			}

			public int StatusCode { get; private set; }
			public string Location { get; private set; }
			public string Body { get; private set; }
		}
	}
}
