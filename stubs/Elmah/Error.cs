// ELMAH replacement (stubs/), written from its callers in MiviLin.Elmah and MiviLin.Elmah.Logic:
// one error as logged, with the request's server variables, written to and read back from XML.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using System.Web;
using System.Xml;

namespace Elmah
{
	/// <summary>
	/// An error captured from an exception and its HTTP context.
	/// </summary>
	public class Error
	{
		private NameValueCollection _serverVariables = new NameValueCollection();

		public Error()
		{
		}

		public Error(Exception e, HttpContext context)
		{
			if (e == null)
				throw new ArgumentNullException("e");

			Exception baseException = e.GetBaseException();
			HostName = Environment.MachineName;
			Type = baseException.GetType().FullName;
			Message = baseException.Message;
			Source = baseException.Source;
			Detail = e.ToString();
			User = Thread.CurrentPrincipal.Identity.Name ?? string.Empty;
			Time = DateTime.Now;

			HttpException httpException = baseException as HttpException ?? e as HttpException;
			if (httpException != null)
				StatusCode = httpException.GetHttpCode();

			if (context != null)
			{
				if (context.User != null && !string.IsNullOrEmpty(context.User.Identity.Name))
					User = context.User.Identity.Name;
				// Only the server variables are copied from the request. ELMAH's Error also keeps
				// the request's query string, form and cookies, which this stub drops.
				_serverVariables = new NameValueCollection(context.Request.ServerVariables);
			}
		}

		public string ApplicationName { get; set; }
		public string HostName { get; set; }
		public string Type { get; set; }
		public string Message { get; set; }
		public string Source { get; set; }
		public string Detail { get; set; }
		public string User { get; set; }
		public int StatusCode { get; set; }
		public DateTime Time { get; set; }

		public NameValueCollection ServerVariables
		{
			get { return _serverVariables; }
		}

		/// <summary>
		/// Writes the attributes and the serverVariables element into the element the caller has opened.
		/// </summary>
		public void ToXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			WriteAttribute(writer, "application", ApplicationName);
			WriteAttribute(writer, "host", HostName);
			WriteAttribute(writer, "type", Type);
			WriteAttribute(writer, "message", Message);
			WriteAttribute(writer, "source", Source);
			WriteAttribute(writer, "detail", Detail);
			WriteAttribute(writer, "user", User);
			writer.WriteAttributeString("time", XmlConvert.ToString(Time, XmlDateTimeSerializationMode.Local));
			if (StatusCode != 0)
				writer.WriteAttributeString("statusCode", StatusCode.ToString(CultureInfo.InvariantCulture));

			writer.WriteStartElement("serverVariables");
			foreach (string name in _serverVariables.AllKeys)
			{
				writer.WriteStartElement("item");
				writer.WriteAttributeString("name", name);
				writer.WriteStartElement("value");
				writer.WriteAttributeString("string", _serverVariables[name]);
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Reads an error written by ToXml from the reader, positioned on or before its element.
		/// </summary>
		public void FromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			if (!reader.IsStartElement("error"))
				throw new XmlException("Not an error element: " + reader.Name);
			ApplicationName = reader.GetAttribute("application") ?? string.Empty;
			HostName = reader.GetAttribute("host") ?? string.Empty;
			Type = reader.GetAttribute("type") ?? string.Empty;
			Message = reader.GetAttribute("message") ?? string.Empty;
			Source = reader.GetAttribute("source") ?? string.Empty;
			Detail = reader.GetAttribute("detail") ?? string.Empty;
			User = reader.GetAttribute("user") ?? string.Empty;
			string time = reader.GetAttribute("time");
			Time = time == null ? DateTime.MinValue : XmlConvert.ToDateTime(time, XmlDateTimeSerializationMode.Local);
			string statusCode = reader.GetAttribute("statusCode");
			StatusCode = statusCode == null ? 0 : XmlConvert.ToInt32(statusCode);

			// Reading keeps only the serverVariables collection. Any other collections in the
			// element, such as the queryString, form and cookies that ELMAH writes, are skipped.
			_serverVariables = new NameValueCollection();
			if (reader.IsEmptyElement)
				return;

			int depth = reader.Depth;
			string collection = null, name = null;
			while (reader.Read() && reader.Depth > depth)
			{
				if (reader.NodeType != XmlNodeType.Element)
					continue;
				if (reader.Depth == depth + 1)
					collection = reader.Name;
				else if (collection == "serverVariables" && reader.Name == "item")
					name = reader.GetAttribute("name");
				else if (collection == "serverVariables" && reader.Name == "value" && name != null)
					_serverVariables.Add(name, reader.GetAttribute("string"));
			}
		}

		private static void WriteAttribute(XmlWriter writer, string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
				writer.WriteAttributeString(name, value);
		}
	}
}
