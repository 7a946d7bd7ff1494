using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// Serves sites of the checkout with scripts/serve-site.sh, each unless something already answers on its URL
	/// (as when .ci/run has started it), and stops the ones it started.
	/// </summary>
	public class SiteFixture : IDisposable
	{
		protected static readonly string Root = FindRoot();
		private readonly List<int> _started = new List<int>();

		private static string FindRoot()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "MiviLin.sln")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			return root;
		}

		/// <summary>
		/// Serves the site folder (below the checkout) on the URL's port, unless the URL answers.
		/// </summary>
		protected void Serve(string site, string url)
		{
			if (Answers(url))
				return;
			int port = new Uri(url).Port;
			Run("start " + Path.Combine(Root, site) + " " + port);
			_started.Add(port);
		}

		public void Dispose()
		{
			_started.ForEach(port => Run("stop " + port));
		}

		private static bool Answers(string url)
		{
			try
			{
				WebRequest.Create(url).GetResponse().Close();
				return true;
			}
			catch (WebException e)
			{
				return e.Response != null;
			}
		}

		private static void Run(string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "scripts", "serve-site.sh") + " " + arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				if (process.ExitCode != 0)
					throw new InvalidOperationException("serve-site.sh " + arguments + " failed");
			}
		}
	}
}
