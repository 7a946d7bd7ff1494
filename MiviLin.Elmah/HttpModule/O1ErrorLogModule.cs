using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Security.Principal;
using System.Web;
using System.Web.Configuration;
using System.Reflection;
using Elmah;

namespace MiviLin.Elmah.HttpModule
{
	public class O1ErrorLogModule : ErrorLogModule
	{
		const String REDIRECTION_QUERY_STRING_NAME = "IssueId";
		const String INTERNAL_SERVER_ERROR_STATUS_CODE = "500";
		const string CUSTOM_ERRORS_CONFIG_SECTION = "system.web/customErrors";

		protected override ErrorLog ErrorLog
		{
			get { return O1XmlFileErrorLog.Default; }
		}

		protected override void LogException(Exception e, HttpContext context)
		{
			if (e == null)
			{
				Trace.Write("e was null");
				return;
			}

			ExceptionFilterEventArgs args = new ExceptionFilterEventArgs(e, context);
			// Filtering runs first: a dismissed exception is neither logged nor redirected.
			OnFiltering(args);

			if(args.Dismissed)
				return;

			// Stays Guid.Empty when logging fails or returns something that is not a Guid. The
			// finally block redirects in every case, so the visitor still reaches the error page.
			Guid issueId=Guid.Empty;

			try
			{
				string issueIdAsString= ErrorLog.Log(new Error(e, context));
				issueId=new Guid(issueIdAsString);
			}
			catch(Exception ex)
			{
				Trace.Write(ex.Message);
			}
			finally
			{
				RedirectToErrorPage(issueId);
			}
		}

		/// <summary>
		/// This function avoids to redirect to the default error page defined in the web.config because of the default security policy.
		/// We cannot redirect to an absolute URL on a different domain, so we redirect the run local URL enriching the URL with the error log Id
		/// in oder to read it remotely through the O1AdminHandler http handler.
		/// </summary>
		/// <param name="issueId">Error log id</param>
		private void RedirectToErrorPage(Guid issueId)
		{
			CustomErrorsSection customErrors = (CustomErrorsSection)ConfigurationSettings.GetConfig(CUSTOM_ERRORS_CONFIG_SECTION);
			// A redirect happens only when customErrors has an entry for status 500 with a
			// non-empty Redirect.
			if(customErrors.Errors[INTERNAL_SERVER_ERROR_STATUS_CODE]==null)
				return;

			string redirectToErrorPage=customErrors.Errors[INTERNAL_SERVER_ERROR_STATUS_CODE].Redirect;
			if(redirectToErrorPage.Length>0)
			{
				// IssueId is added with "?" or "&" depending on whether the page already has a
				// query string. "P" writes the Guid in parentheses.
				if(redirectToErrorPage.IndexOf("?")==-1)
				{
					HttpContext.Current.Response.Redirect
						(
						String.Format("{0}?{1}={2}",redirectToErrorPage,REDIRECTION_QUERY_STRING_NAME,issueId.ToString("P"))
						);
				}
				else
				{
					HttpContext.Current.Response.Redirect
						(
						String.Format("{0}&{1}={2}",redirectToErrorPage,REDIRECTION_QUERY_STRING_NAME,issueId.ToString("P"))
						);
				}
			}
		}
	}
}
