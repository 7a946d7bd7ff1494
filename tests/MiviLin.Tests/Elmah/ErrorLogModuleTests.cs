/*
 * Requests pages of the example error log site and checks what its error modules do. The class
 * fixture serves the site once for all tests in the class. An unhandled error should be saved as
 * an XML file in the site's errors folder and send the visitor to the error page with that error's
 * id. An error that the filter matches should be neither logged nor redirected to the error page.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Xunit;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// O1ErrorLogModule, O1XmlFileErrorLog and O1ErrorFilterModule as examples/ErrorLogSite configures them.
	/// </summary>
	public class ErrorLogModuleTests : IClassFixture<ErrorLogSiteFixture>
	{
		private readonly ErrorLogSiteFixture _site;

		/// <summary>
		/// xUnit passes in the one fixture shared by this class's tests.
		/// </summary>
		public ErrorLogModuleTests(ErrorLogSiteFixture site)
		{
			_site = site;
		}

		[Fact]
		public void UnhandledErrorIsWrittenAsXmlFileAndVisitorIsSentToTheErrorPageWithItsId()
		{
			string location = ErrorLogSiteFixture.Location("Default.aspx?throw=invalid");

			Assert.StartsWith("/Error.aspx?IssueId=(", location);
			// The id is what lies between "IssueId=(" and the closing bracket, and it must also
			// appear in the file name.
			string id = location.Substring("/Error.aspx?IssueId=(".Length).TrimEnd(')');
			string file = Directory.GetFiles(_site.ErrorFolder, "error-*-" + id + ".xml").Single();
			XElement error = XElement.Load(file);
			Assert.Equal("error", error.Name.LocalName);
			Assert.Equal(id, (string)error.Attribute("errorId"));
			Assert.Equal("127.0.0.1", (string)error.Attribute("application"));
			Assert.Equal(Environment.MachineName, (string)error.Attribute("host"));
			Assert.Equal("System.InvalidOperationException", (string)error.Attribute("type"));
			Assert.Equal("The example page failed on purpose.", (string)error.Attribute("message"));
			// The request's URL server variable is read from the logged XML, which shows that the
			// request details are stored with the error.
			Assert.Equal("/Default.aspx", (string)error.XPathEvaluate("string(serverVariables/item[@name='URL']/value/@string)"));
		}

		[Fact]
		public void ErrorMatchingTheFilterAssertionIsNotLogged()
		{
			// The errors folder may not exist before the first logged error, so a missing folder
			// counts as zero files.
			int before = Directory.Exists(_site.ErrorFolder) ? Directory.GetFiles(_site.ErrorFolder).Length : 0;

			string location = ErrorLogSiteFixture.Location("Default.aspx?throw=notfound");

			// Location may be null when the response has no redirect, so it is replaced by an
			// empty string before the check.
			Assert.DoesNotContain("IssueId", location ?? "");
			Assert.Equal(before, Directory.Exists(_site.ErrorFolder) ? Directory.GetFiles(_site.ErrorFolder).Length : 0);
		}
	}
}
