/*
 * Turns a queryable set of ELMAH error rows into paged SearchRecordCollection results, in one of
 * four views chosen by CreateSearchView. The grouped views (URL, exception type and exception
 * message) load every row into memory, group the rows, and count the groups to get the total. They
 * then sort, skip and take one page of groups, each holding its errors newest first as
 * MiviLinElmahErrorFacade objects. The list view instead returns a single record holding one page
 * of all errors, newest first, and gets the row count and latest time from separate queries. The
 * constructor sets the source query once, and every view method reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MiviLin.Elmah.Data;

namespace MiviLin.Elmah.Logic
{
	internal class SearchViewFactory
	{
		public IQueryable<ELMAH_Error> ErrorEntities { get; private set; }

		public SearchViewFactory(IQueryable<ELMAH_Error> errorEntities)
		{
			this.ErrorEntities = errorEntities;
		}

		/// <summary>
		/// startRowIndex and maximumRows page the groups in the grouped views, but page the
		/// individual errors in the list view; any view value not handled below throws
		/// NotImplementedException.
		/// </summary>
		public SearchRecordCollection CreateSearchView(ErrorSearchFilter.ResultViewGroup view, int startRowIndex,
		                                               int maximumRows)
		{
			switch (view)
			{
				case ErrorSearchFilter.ResultViewGroup.URL:
					return GetUrlSearchRecords(startRowIndex, maximumRows);
				case ErrorSearchFilter.ResultViewGroup.ListView:
					return GetListViewSearchRecords(startRowIndex, maximumRows);
				case ErrorSearchFilter.ResultViewGroup.ExceptionType:
					return GetExceptionTypeSearchRecords(startRowIndex, maximumRows);
				case ErrorSearchFilter.ResultViewGroup.ExceptionMessage:
					return GetExceptionMessageSearchRecords(startRowIndex, maximumRows);

				default:
					throw new NotImplementedException();
			}
		}


		private SearchRecordCollection GetUrlSearchRecords(int startRowIndex, int maximumRows)
		{
			// Grouping runs in memory over every row, because the URL key is read from each row's
			// AllXml document.
			var elmahErrors = this.ErrorEntities.ToList();
			// The key pairs the application name with the string attribute of the value under the
			// serverVariables item named URL; when no such item exists, the explicit string cast
			// of a null attribute yields null, so those rows share one group per application.
			var results = elmahErrors.GroupBy(
				error => new
				         	{
				         		error.ApplicationName,
				         		Url = (string)error.AllXml.DescendantsAndSelf("error").Descendants("serverVariables").Descendants("item").Where(el => el.Attribute("name")!=null && el.Attribute("name").Value == "URL").Descendants("value").Attributes("string").FirstOrDefault()
				         	});
			// The total counts all groups before paging, so the caller can size the pager
			// independently of maximumRows.
			var resultCount = results.Count();
			// Sorting by the time elapsed since each group's latest error puts the most recently
			// active group first, the same as sorting by that time descending. The title joins
			// application name and URL with no separator, e.g. "Shop" + "/cart" gives "Shop/cart".
			// Unlike the type and message views, every error of the group is kept.
			var searchRecords = results.OrderBy(order => (DateTime.Now - order.Max(error => error.HappeningTime)))
				.Select(errorGroup => new SearchRecord(
				                      	errorGroup.Key.ApplicationName + errorGroup.Key.Url,
				                      	errorGroup.OrderByDescending(error => error.HappeningTime).Select(
				                      		error =>
				                      		new MiviLinElmahErrorFacade(error.ErrorId, error.HappeningTime, error.HostName,
				                      		                             error.ApplicationName, error.ErrorMessage, error.ErrorType,
				                      		                             error.ErrorLevel, error.UserName, error.AppliedRules)),
				                      	errorGroup.Select(error => error.ErrorId).Count(),
				                      	errorGroup.Select(error => error.HappeningTime).Max()))
				.Skip(startRowIndex).Take(maximumRows).ToList();
			return new SearchRecordCollection(searchRecords, resultCount);
		}

		private SearchRecordCollection GetListViewSearchRecords(int startRowIndex, int maximumRows)
		{
			var errors = 
				from error in this.ErrorEntities
				select
					new MiviLinElmahErrorFacade(error.ErrorId,
					                             error.HappeningTime,
					                             error.HostName,
					                             error.ApplicationName,
					                             error.ErrorMessage,
					                             error.ErrorType,
					                             error.ErrorLevel,
					                             error.UserName,
					                             error.AppliedRules);

			// All rows are projected and sorted in memory; only after sorting are startRowIndex
			// and maximumRows applied, so the page is taken from the newest-first order.
			var results = errors.ToList().OrderByDescending(error =>error.HappeningTime );
			var resultSet = results.Skip(startRowIndex).Take(maximumRows);
			// The count and the latest time come from separate queries on the source rather than
			// from the loaded list.
			var resultCount = this.ErrorEntities.Select(error => error.ErrorId).Count();
			// Max over an empty sequence of non-nullable DateTime throws, so an empty source falls
			// back to default(DateTime).
			DateTime maxHappeningTime =  resultCount == 0 ? default(DateTime) : (this.ErrorEntities.Select(error => error.HappeningTime).Max());
			var searchRecord = new SearchRecord(null,
			                                    resultSet,
			                                    resultCount,
			                                    maxHappeningTime
			                   	);
			// The collection always reports one record, whatever the number of errors; paging
			// happens inside that record.
			return new SearchRecordCollection(new List<SearchRecord> { searchRecord }, 1);
		}

		private SearchRecordCollection GetExceptionMessageSearchRecords(int startRowIndex, int maximumRows)
		{
			var elmahErrors = this.ErrorEntities.ToList();
			// Groups are keyed by the exact message string, so messages differing by any character
			// land in separate groups.
			var results = elmahErrors.GroupBy(error => error.ErrorMessage);
			var resultCount = results.Count();
			// Each group keeps only its 20 newest errors, while its count covers the whole group.
			// Groups are sorted by that count descending before paging, so the most frequent
			// message comes first; equal counts keep the order in which each message first
			// appeared.
			var searchRecords = results.Select(errorGroup =>
			                                   new SearchRecord(errorGroup.Key,
			                                                    errorGroup.OrderByDescending(error => error.HappeningTime).Select(
			                                                    	error => new MiviLinElmahErrorFacade(error.ErrorId,
			                                                    	                                      error.HappeningTime,
			                                                    	                                      error.HostName,
			                                                    	                                      error.ApplicationName,
			                                                    	                                      error.ErrorMessage,
			                                                    	                                      error.ErrorType, error.ErrorLevel,
			                                                    	                                      error.UserName, error.AppliedRules)).
			                                                    	Take(20).ToList(), errorGroup.Select(error => error.ErrorId).Count(),
			                                                    errorGroup.Select(error => error.HappeningTime).Max()
			                                   	)).OrderByDescending(record => record.Count).Skip(startRowIndex).Take(maximumRows).
				ToList();
			return new SearchRecordCollection(searchRecords, resultCount);
		}
		private SearchRecordCollection GetExceptionTypeSearchRecords(int startRowIndex, int maximumRows)
		{
			var elmahErrors = this.ErrorEntities.ToList();
			// Same pipeline as the message view, keyed by the ErrorType value instead.
			var results = elmahErrors.GroupBy(error => error.ErrorType);
			var resultCount = results.Count();
			var searchRecords = results.Select(errorGroup =>
			                                   new SearchRecord(errorGroup.Key,
			                                                    errorGroup.OrderByDescending(error => error.HappeningTime).Select(
			                                                    	error => new MiviLinElmahErrorFacade(error.ErrorId,
			                                                    	                                      error.HappeningTime,
			                                                    	                                      error.HostName,
			                                                    	                                      error.ApplicationName,
			                                                    	                                      error.ErrorMessage,
			                                                    	                                      error.ErrorType, error.ErrorLevel,
			                                                    	                                      error.UserName, error.AppliedRules)).
			                                                    	Take(20).ToList(), errorGroup.Select(error => error.ErrorId).Count(),
			                                                    errorGroup.Select(error => error.HappeningTime).Max()
			                                   	)).OrderByDescending(record => record.Count).Skip(startRowIndex).Take(maximumRows).
				ToList();
			return new SearchRecordCollection(searchRecords, resultCount);
		}
	}
}
