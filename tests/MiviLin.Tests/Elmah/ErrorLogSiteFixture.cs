using System.IO;
using System.Net;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// Serves examples/ErrorLogSite on port 8085, unless it already answers there.
	/// </summary>
	public class ErrorLogSiteFixture : SiteFixture
	{
		/// <summary>
		/// Serve and every request use this one port.
		/// </summary>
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
		/// Where one request sends the visitor (its Location, redirects not followed), or null.
		/// </summary>
		public static string Location(string path)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
			// Redirects are not followed, so the Location header stays readable.
			request.AllowAutoRedirect = false;
			// Send also returns error responses, so a 500 still gives its headers.
			using (HttpWebResponse response = Send(request))
				return response.Headers["Location"];
		}
	}
}
