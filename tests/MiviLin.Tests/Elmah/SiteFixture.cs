using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using MiviLin.Elmah.Data;
using MiviLin.Tests.ElmahLogic;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// Serves sites of the checkout with scripts/serve-site.sh, each unless something already answers on its URL
	/// (as when it is left running), and stops the ones it started.
	/// </summary>
	public class SiteFixture : IDisposable
	{
		/// <summary>
		/// The root is found once and shared by all fixtures.
		/// </summary>
		protected static readonly string Root = FindRoot();
		private readonly List<int> _started = new List<int>();

		public SiteFixture()
		{
			// Mono: once the web service client has touched System.Web, DbProviderFactories would read its table from
			// System.Data.dll.config and miss the stand-in of App.config that the database tests need; read it now.
			DbProviderFactories.GetFactoryClasses();
		}

		private static string FindRoot()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the output folder to the folder holding MiviLin.sln. TrimEnd makes
			// GetDirectoryName go to the parent instead of only dropping a trailing '/'.
			while (!File.Exists(Path.Combine(root, "MiviLin.sln")))
				root = Path.GetDirectoryName(root.TrimEnd('/'));
			return root;
		}

		/// <summary>
		/// Serves the site folder (below the checkout) on the URL's port, unless the URL answers; a site on the ELMAH
		/// database (its web.config's connection string) first gets that database from the schema script, when missing.
		/// </summary>
		protected void Serve(string site, string url)
		{
			// A site that already answers is used as it is, and it is not stopped in Dispose.
			if (Answers(url))
				return;
			string config = Path.Combine(Root, site, "web.config");
			XElement setting = File.Exists(config) ? XDocument.Load(config).Descendants("add")
				.FirstOrDefault(add => (string)add.Attribute("name") == ElmahDataProvider.ConnectionStringName) : null;
			if (setting != null)
			{
				string connectionString = (string)setting.Attribute("connectionString");
				// Data Source is the database file; a missing or empty file gets the schema.
				FileInfo database = new FileInfo((string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"]);
				if (!database.Exists || database.Length == 0)
					ElmahDatabase.Execute(ElmahDatabase.Schema, connectionString);
			}
			int port = new Uri(url).Port;
			Run("start " + Path.Combine(Root, site) + " " + port);
			// Only ports started here are stopped in Dispose.
			_started.Add(port);
		}

		public void Dispose()
		{
			_started.ForEach(port => Run("stop " + port));
		}

		/// <summary>
		/// One request with a minute to answer: its response, also when its status is an error.
		/// </summary>
		public static HttpWebResponse Send(HttpWebRequest request)
		{
			// The timeout is 60000 ms.
			request.Timeout = 60000;
			try
			{
				return (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				return (HttpWebResponse)e.Response;
			}
		}

		private static bool Answers(string url)
		{
			try
			{
				// Any response counts, an error status too.
				Send((HttpWebRequest)WebRequest.Create(url)).Close();
				return true;
			}
			catch (WebException)
			{
				return false;
			}
		}

		private static void Run(string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo("bash", Path.Combine(Root, "scripts", "serve-site.sh") + " " + arguments) { UseShellExecute = false }))
			{
				process.WaitForExit();
				// A failing script throws, so the fixture fails instead of the tests timing out
				// against a missing site.
				if (process.ExitCode != 0)
					throw new InvalidOperationException("serve-site.sh " + arguments + " failed");
			}
		}
	}
}
