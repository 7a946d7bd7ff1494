/*
 * Starts the web service and the presenter site if needed, through the inherited Serve, and logs
 * three errors and one agent heartbeat through the service before any presenter test runs. All
 * three errors belong to an application whose name is unique to this fixture, so the page counts
 * include only these errors. Browser plays the visitor. It reads pages, and it rebuilds a page's
 * form from its HTML to post it back with chosen changes, keeping cookies between requests. It
 * throws on error statuses so that tests fail with the body of the error page.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using MiviLin.Elmah.Agent;
using MiviLin.Elmah.Agent.ElmahWebService;
using MiviLin.Tests.Agent;
using MiviLin.Tests.Elmah;
using Xunit;
using static MiviLin.Tests.ElmahLogic.ElmahDatabase;

namespace MiviLin.Tests.Presenter
{
    /// <summary>
    /// The web service and the presenter site of the test settings (on one database), each started with
    /// scripts/serve-site.sh unless it already answers; errors of one new application and an agent logged
    /// through the web service as the agent sends them.
    /// </summary>
    public class PresenterSiteFixture : WebServiceFixture
    {
        public static readonly string SiteUrl = ConfigurationManager.AppSettings["PresenterSiteUrl"];
        /// <summary>
        /// The random 8-character suffix keeps this fixture's application apart from other errors
        /// in the shared database.
        /// </summary>
        public readonly string App = "/LM/W3SVC/1/ROOT/Presenter" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly string Agent = "Presenter tests " + Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly Guid CartErrorId = Guid.NewGuid();

        public PresenterSiteFixture()
        {
            var service = new Service { Url = AgentConfiguration.Load().ElmahWebServiceUrl };
            Serve("MiviLin.Elmah.Presenter", SiteUrl);

            // Two errors share the cart message, one anonymous and one with a domain user. The
            // third error has a different message and the imported user agent. All three share the
            // path, address and a time five minutes back.
            Log(service, CartErrorId, "Null reference in the cart", "", Firefox);
            Log(service, Guid.NewGuid(), "Null reference in the cart", "DOMAIN\\jan", Firefox);
            Log(service, Guid.NewGuid(), "Timeout in the shop", "", Googlebot);
            // The heartbeat is sent now, so the dashboard can show the agent as alive.
            service.SetHeartbeat(new HeartbeatRequest
                { Name = Agent, Description = "sends test errors", CreatedOn = DateTime.Now, Current = DateTime.Now });
        }

        public string ProfileFolder
        {
            get { return Path.Combine(Root, "MiviLin.Elmah.Presenter/App_Data/Profiles"); }
        }

        private void Log(Service service, Guid id, string message, string user, string userAgent)
        {
            string xml = ErrorXml(id, App, message, "/cart.aspx", user, userAgent, "83.134.1.2", DateTime.Now.AddMinutes(-5));
            // Each log must return 0 from the service, or the fixture fails before any test runs.
            Assert.Equal(0, service.LogError(xml, id));
        }
    }

    /// <summary>
    /// A visitor with its own cookies (the anonymous profile id), who reads pages and posts their forms back.
    /// </summary>
    public class Browser
    {
        /// <summary>
        /// Cookies persist across every Get and Post of one Browser, so the site sees the same
        /// anonymous profile throughout.
        /// </summary>
        private readonly CookieContainer _cookies = new CookieContainer();

        /// <summary>
        /// The page's HTML.
        /// </summary>
        public string Get(string url)
        {
            return Send((HttpWebRequest) WebRequest.Create(url));
        }

        /// <summary>
        /// Posts the page's form as a browser would on a click of the button named, with the values changed.
        /// </summary>
        public string Post(string url, string html, string button, IDictionary<string, string> changes)
        {
            var fields = new Dictionary<string, string>();
            // Collects hidden and text inputs and checked checkboxes, HTML-decoding the values. A
            // checkbox without a value sends "on", as browsers do. Inputs without a type attribute
            // are skipped.
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                string type = Attribute(input.Value, "type"), name = Attribute(input.Value, "name");
                if (type == "hidden" || type == "text" || (type == "checkbox" && input.Value.Contains("checked=")))
                    fields[name] = WebUtility.HtmlDecode(Attribute(input.Value, "value") ?? "on");
            }
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]+)\"[\\s\\S]*?</select>"))
                fields[select.Groups[1].Value] = Regex.Match(select.Value, "selected=\"selected\" value=\"([^\"]*)\"").Groups[1].Value;
            foreach (KeyValuePair<string, string> change in changes)
            {
                // A null change removes the field, which is how a caller unchecks a box.
                if (change.Value == null)
                    fields.Remove(change.Key);
                else
                    fields[change.Key] = change.Value;
            }
            // Posting the button's name makes the page handle the click of that button. The value
            // "x" is arbitrary.
            fields[button] = "x";

            var body = new StringBuilder();
            foreach (KeyValuePair<string, string> field in fields)
                body.Append(Uri.EscapeDataString(field.Key)).Append('=').Append(Uri.EscapeDataString(field.Value)).Append('&');
            var request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (Stream stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            return Send(request);
        }

        public static string Attribute(string tag, string name)
        {
            // The leading space stops a longer attribute name such as "data-name" from matching.
            // The method returns null when the attribute is missing.
            Match match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        private string Send(HttpWebRequest request)
        {
            request.CookieContainer = _cookies;
            using (HttpWebResponse response = SiteFixture.Send(request))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                string body = reader.ReadToEnd();
                // A status of 400 or above throws with the body, so a server error page shows in
                // the failing test.
                if (response.StatusCode >= HttpStatusCode.BadRequest)
                    throw new InvalidOperationException(body);
                return body;
            }
        }
    }
}
