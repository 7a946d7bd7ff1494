using System.Web;
using System.Xml.XPath;
using Elmah.Assertions;

namespace MiviLin.Elmah.HttpModule
{
	/// <summary>
	/// This class handles section named "MiviLin.Elmah/errorFilter" in the configuration file.
	/// An example is shown below:
	/// 
	/// <MiviLin.Elmah>
	///		<errorFilter assemblyQualifiedName="MiviLin.Elmah.Assertions.FooAssertion, MiviLin.Elmah.Assertions">
	///			<param
	///				name="bar1"
	///				value="a bar 1" />
	///			<param
	///				name="bar2"
	///				value="a bar 2" />
	///		</errorFilter>
	///	</MiviLin.Elmah>
	/// 
	/// this overrides the section named "elmah/errorFilter" inherited from the parent Elmah library.
	/// </summary>
	public class FilterSectionHandler : global::Elmah.ErrorFilterSectionHandler
	{
		/// <summary>
		/// Adds no behaviour; the MiviLin.Elmah/errorFilter section gets a handler type from this
		/// assembly while parsing stays the base class's.
		/// </summary>
		public FilterSectionHandler() : base()
		{
		
		}
	}
}
