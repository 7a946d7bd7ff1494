using System.IO;
using System.Net;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// Serves examples/ErrorLogSite on port 8085, unless it already answers there.
	/// </summary>
	public class ErrorLogSiteFixture : SiteFixture
	{
		public const string BaseUrl = "http://127.0.0.1:8085/";

		public ErrorLogSiteFixture()
		{
			Serve("examples/ErrorLogSite", BaseUrl);
		}

		public string ErrorFolder
		{
			get { return Path.Combine(Root, "examples", "ErrorLogSite", "App_Data", "errors"); }
		}

		/// <summary>
		/// One request, redirects not followed: status code, Location and body.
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
			catch (WebException e) when (e.Response != null)
			{
				return new Reply((HttpWebResponse)e.Response);
			}
		}

		public class Reply
		{
			public Reply(HttpWebResponse response)
			{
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
