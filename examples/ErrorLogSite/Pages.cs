using System;
using System.Web;
using System.Web.UI;

namespace ErrorLogSite
{
	/// <summary>
	/// Throws the exception chosen with ?throw=invalid|argument|notfound.
	/// </summary>
	public class DefaultPage : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			switch (Request.QueryString["throw"])
			{
				case "invalid":
					throw new InvalidOperationException("The example page failed on purpose.");
				case "argument":
					throw new ArgumentException("The example page got a bad argument.", "throw");
				case "notfound":
					throw new HttpException(404, "The example page was not found.");
			}
		}
	}

	/// <summary>
	/// The customErrors page for 500: shows the id of the logged error.
	/// </summary>
	public class ErrorPage : Page
	{
		protected string IssueId
		{
			get { return Request.QueryString["IssueId"]; }
		}
	}
}
