// ELMAH replacement (stubs/), written from its callers in MiviLin.Elmah: the assertions an errorFilter
// section names to dismiss errors.
using System;
using System.Collections;
using System.Globalization;
using System.Web;

namespace Elmah.Assertions
{
	/// <summary>
	/// Tests an error; the filter module hands in the ExceptionFilterEventArgs.
	/// </summary>
	public interface IAssertion
	{
		bool Test(object context);
	}

	/// <summary>
	/// Matches errors whose HTTP status code (of the innermost HttpException) is the "statusCode" param, e.g. 404.
	/// </summary>
	public class StatusCodeAssertion : IAssertion
	{
		private readonly int _statusCode;

		public StatusCodeAssertion(IDictionary config)
		{
			_statusCode = int.Parse((string)config["statusCode"], CultureInfo.InvariantCulture);
		}

		public bool Test(object context)
		{
			ExceptionFilterEventArgs args = (ExceptionFilterEventArgs)context;
			HttpException httpException = args.Exception.GetBaseException() as HttpException ?? args.Exception as HttpException;
			return httpException != null && httpException.GetHttpCode() == _statusCode;
		}
	}
}
