/*
 * Writes each ELMAH error to its own XML file and names the application after the IIS site that
 * hosts it. Default builds one log per thread from the MiviLin.Elmah/errorLog section.
 * ApplicationName resolves the request's metabase path through the IIS directory service with
 * impersonation suspended, and falls back to host plus application path when that gives an empty
 * string.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.DirectoryServices;
using System.Globalization;
using System.Collections;
using System.Xml;
using Elmah;

namespace MiviLin.Elmah
{
	/// <summary>
	/// A log that has xml file as log
	/// </summary>
	public class O1XmlFileErrorLog : XmlFileErrorLog
	{
		/// <summary>
		/// ThreadStatic gives each thread its own instance, so the config section is read once per
		/// thread.
		/// </summary>
		[ThreadStatic] private static ErrorLog _defaultLog=null;

		public static ErrorLog Default
		{
			get
			{
				if(_defaultLog==null)
				{
					// A missing section, or a type that is not an ErrorLog, makes the as cast give
					// null, and an in-memory log is used instead.
					_defaultLog=SimpleServiceProviderFactory.CreateFromConfigSection("MiviLin.Elmah/errorLog") as ErrorLog;

					if(_defaultLog==null)
					{
						_defaultLog=new MemoryErrorLog();
					}
				}

				return _defaultLog;
			}
		}

		public override string ApplicationName
		{
			get
			{
				string applicationName=GetIISFriendlyApplicationName(
					System.Web.HttpContext.Current.Request.ServerVariables["APPL_MD_PATH"],
					"localhost");

				// Fallback example: host srv with application path /shop gives srv/shop once the
				// outer slashes are trimmed.
				if(applicationName==String.Empty)
					return  
						String.Format("{0}{1}",System.Web.HttpContext.Current.Request.Url.Host,System.Web.HttpContext.Current.Request.ApplicationPath)
						.Trim("/".ToCharArray());
			
				return applicationName;
			}
		}

		public O1XmlFileErrorLog(string logPath) : base(logPath){}

		public O1XmlFileErrorLog(IDictionary config) : base(config){}

		public string GetIISFriendlyApplicationName(string appMdPath, string host)
		{
			// Impersonation is reverted for the metabase lookup and restored when the using block
			// disposes the manager, even on an exception.
			using(ElevationManager elevator=new ElevationManager())
			{
				if(appMdPath!=null)
				{
					// Group 1 is the site number and group 2 the optional virtual path:
					// /LM/W3SVC/1/ROOT/shop gives 1 and /shop, while a site root leaves group 2
					// empty.
					string iisServerPathPattern = @"W3SVC/(\d+)/ROOT(/.+)*";
					Regex r = new Regex(iisServerPathPattern, RegexOptions.IgnoreCase) ;
					Match m = r.Match(appMdPath) ;
					if (m.Success)
					{
						string appName=String.Empty;
						string iisServerPath = m.Groups[1].ToString() ;

						if(m.Groups.Count>=3 && m.Groups[2].ToString()!=String.Empty)
						{
							appName=m.Groups[2].ToString() ;
						}

						using(DirectoryEntry de = new DirectoryEntry (String.Format("IIS://{0}/W3SVC/{1}", host, iisServerPath)))
							return String.Format("{0}{1}", de.Properties["ServerComment"][0],appName).Trim("/".ToCharArray());
					}
				}
			}

			return string.Empty;
		}

		public string GetIISFriendlyApplicationName(string appMdPath, string host, string userName, string password)
		{
			using(ElevationManager elevator=new ElevationManager())
			{
				if(appMdPath!=null)
				{
					string iisServerPathPattern = @"W3SVC/(\d+)/ROOT(/.+)*";
					Regex r = new Regex(iisServerPathPattern, RegexOptions.IgnoreCase) ;
					Match m = r.Match(appMdPath) ;
					if (m.Success)
					{
						string appName=string.Empty;
						string iisServerPath = m.Groups[1].ToString() ;

						if(m.Groups.Count>=3 && m.Groups[2].ToString()!=string.Empty)
						{
							appName=m.Groups[2].ToString() ;
						}

						using(DirectoryEntry de = new DirectoryEntry (String.Format("IIS://{0}/W3SVC/{1}", host, iisServerPath), userName, password))
							return String.Format("{0}{1}", de.Properties["ServerComment"][0],appName).Trim("/".ToCharArray());
					}
				}
			}

			return string.Empty;
		}


		public override string Log(Error error)
		{
			string errorId = Guid.NewGuid().ToString();
			string when = DateTime.UtcNow.ToString("yyyy-MM-ddHHmmssZ", CultureInfo.InvariantCulture);

			// The name joins a UTC timestamp and a fresh GUID; the GUID is returned and
			// O1ErrorLogModule parses it for the redirect.
			string errorFileName = Path.Combine(LogPath, string.Format("error-{0}-{1}.xml", when, errorId));
			XmlTextWriter writer = new XmlTextWriter(errorFileName, Encoding.UTF8);

			try
			{
				error.ApplicationName = ApplicationName;

				writer.Formatting = Formatting.Indented;
				writer.WriteStartElement("error");
				writer.WriteAttributeString("errorId", errorId);
				error.ToXml(writer);
				writer.WriteEndElement();
				writer.Flush();
			}
			finally
			{
				// Close runs even when serialization throws, releasing the file.
				writer.Close();
			}

			return errorId;
		}
	}
}
