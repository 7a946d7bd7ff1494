using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Elmah;
using Xunit;

namespace MiviLin.Tests.Elmah
{
	/// <summary>
	/// O1ErrorLogModule, O1XmlFileErrorLog and O1ErrorFilterModule as examples/ErrorLogSite configures them.
	/// </summary>
	public class ErrorLogModuleTests : IClassFixture<ErrorLogSiteFixture>
	{
		private readonly ErrorLogSiteFixture _site;

		public ErrorLogModuleTests(ErrorLogSiteFixture site)
		{
			_site = site;
		}

		[Fact]
		public void UnhandledErrorIsWrittenAsXmlFileAndVisitorIsSentToTheErrorPageWithItsId()
		{
			ErrorLogSiteFixture.Reply reply = ErrorLogSiteFixture.Get("Default.aspx?throw=invalid");

			Assert.Equal(302, reply.StatusCode);
			Assert.StartsWith("/Error.aspx?IssueId=(", reply.Location);
			string id = reply.Location.Substring("/Error.aspx?IssueId=(".Length).TrimEnd(')');
			string file = Directory.GetFiles(_site.ErrorFolder, "error-*-" + id + ".xml").Single();
			XElement error = XElement.Load(file);
			Assert.Equal("error", error.Name.LocalName);
			Assert.Equal(id, (string)error.Attribute("errorId"));
			Assert.Equal("127.0.0.1", (string)error.Attribute("application"));
			Assert.Equal(Environment.MachineName, (string)error.Attribute("host"));
			Assert.Equal("System.InvalidOperationException", (string)error.Attribute("type"));
			Assert.Equal("The example page failed on purpose.", (string)error.Attribute("message"));
			Assert.Equal("/Default.aspx", (string)error.XPathEvaluate("string(serverVariables/item[@name='URL']/value/@string)"));

			Assert.Contains("(" + id + ")", ErrorLogSiteFixture.Get(reply.Location.TrimStart('/')).Body);
		}

		[Fact]
		public void ErrorMatchingTheFilterAssertionIsNotLogged()
		{
			int before = Directory.Exists(_site.ErrorFolder) ? Directory.GetFiles(_site.ErrorFolder).Length : 0;

			ErrorLogSiteFixture.Reply reply = ErrorLogSiteFixture.Get("Default.aspx?throw=notfound");

			Assert.DoesNotContain("IssueId", reply.Location ?? "");
			Assert.Equal(before, Directory.Exists(_site.ErrorFolder) ? Directory.GetFiles(_site.ErrorFolder).Length : 0);
		}

		[Fact]
		public void LoggedFileReadsBackThroughFromXmlAsTheWebServiceReadsIt()
		{
			string location = ErrorLogSiteFixture.Get("Default.aspx?throw=argument").Location;
			string id = location.Substring(location.IndexOf('(') + 1).TrimEnd(')');
			string xml = File.ReadAllText(Directory.GetFiles(_site.ErrorFolder, "error-*-" + id + ".xml").Single());

			Error error = new Error();
			error.FromXml(XmlReader.Create(new StringReader(xml), new XmlReaderSettings { CheckCharacters = false }));

			Assert.Equal("127.0.0.1", error.ApplicationName);
			Assert.Equal(Environment.MachineName, error.HostName);
			Assert.Equal("System.ArgumentException", error.Type);
			Assert.StartsWith("The example page got a bad argument.", error.Message);
			Assert.Equal("ErrorLogSite", error.Source);
			Assert.Equal("", error.User);
			Assert.Equal(500, error.StatusCode);
			Assert.InRange(error.Time, DateTime.Now.AddMinutes(-5), DateTime.Now);
			Assert.Equal("/Default.aspx", error.ServerVariables["URL"]);
			Assert.Equal("throw=argument", error.ServerVariables["QUERY_STRING"]);
		}
	}
}
