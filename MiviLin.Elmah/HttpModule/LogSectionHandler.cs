using System.Web;
using System.Xml.XPath;
using Elmah;
using Elmah.Assertions;

namespace MiviLin.Elmah.HttpModule
{
	/// <summary>
	/// This class handles section named "MiviLin.Elmah/errorLog" in the configuration file.
	/// An example is shown below:
	/// 
	/// <MiviLin.Elmah>
	///		<errorLog assemblyQualifiedName="MiviLin.Elmah.O1XmlFileErrorLog, MiviLin.Elmah">
	///			<param
	///				name="logPath"
	///				value="~\logs" />
	///	</errorLog>
	///	</MiviLin.Elmah>
	/// 
	/// this overrides the section named "elmah/errorLog" inherited from the parent Elmah library.
	/// </summary>
	
	public class LogSectionHandler : global::Elmah.ErrorLogSectionHandler
	{
		/// <summary>
		/// Parsing is entirely the base class's; this type only gives the MiviLin.Elmah/errorLog
		/// section its own handler.
		/// </summary>
		public LogSectionHandler() : base()
			{
		
			}
	}
}
