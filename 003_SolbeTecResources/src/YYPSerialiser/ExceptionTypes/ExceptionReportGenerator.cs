/*
 * Turns a collection of exceptions into report lines grouped under headings. ExceptionFlattener
 * unwraps nested AggregateException and YYPSerialiserLoadingAggregateException instances into
 * their leaf exceptions. OrderedReport reduces each exception to a sortable tuple, removes
 * duplicates and sorts them. It then inserts a "=== heading ===" line whenever the heading
 * changes, using the caller's text for exceptions without a heading.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
	public static class ExceptionFlattener
	{
		public static List<Exception> FlattenAggregateExceptions(ImmutableArray<Exception> exceptions)
		{
			// Recurses depth-first, so leaves keep the order of their wrappers and of each
			// wrapper's inner list.
			void flattenAndAccumulate(Exception exception, List<Exception> result)
			{
				if (exception is AggregateException aggregateException)
				{
					foreach (var innerException in aggregateException.InnerExceptions)
					{
						flattenAndAccumulate(innerException, result);
					}
				}
				else if (exception is YYPSerialiserLoadingAggregateException loadingAggregateException)
				{
					foreach (var innerException in loadingAggregateException.Exceptions)
					{
						flattenAndAccumulate(innerException, result);
					}
				}
				else
				{
					result.Add(exception);
				}
			}

			var semiFlattenedExceptions = new List<Exception>();
			foreach (var exception in exceptions)
			{
				flattenAndAccumulate(exception, semiFlattenedExceptions);
			}

			return semiFlattenedExceptions;
		}
	}

	public static class ExceptionReportGenerator
	{
		public static IEnumerable<string> OrderedReport(this IEnumerable<Exception> exceptions, string generalErrorsHeadingText)
		{
			// Distinct compares the whole tuple, so the same message from the same type under the
			// same heading is reported once.
			var reportTuples = exceptions.Select(e => (TitleSortKeyOf(e), ExceptionTypeSortKeyOf(e), ExceptionHeadingKeyOf(e), e.Message)).Distinct().ToList();
			// Tuples sort element by element: rank 1 (exceptions with IExceptionHeading) before
			// rank 2, then type name, heading and message.
			reportTuples.Sort();
			var report = ReportWithHeadingsInserted(reportTuples, (headingKey) => "=== " + (headingKey == "" ? generalErrorsHeadingText : headingKey) + " ===", it4 => it4.Item4, it => it.Item3).ToList();
			return report;
		}

		private static string ExceptionToString(Exception e)
		{
			return e.Message;
		}

		private static int TitleSortKeyOf(Exception e)
		{
			return (e is IExceptionHeading ? 1 : 2);
		}

		private static string ExceptionTypeSortKeyOf(Exception e)
		{
			return e.GetType().Name;
		}

		private static string ExceptionHeadingKeyOf(Exception e)
		{
			if (e is IExceptionHeading exceptioniWithHeading)
			{
				var heading = exceptioniWithHeading.GetHeading();
				// Empty text is reserved for exceptions without a heading, which the report labels
				// with generalErrorsHeadingText.
				if (string.IsNullOrWhiteSpace(heading))
					throw new Exception("Non-empty heading text must be specified when implementing IExceptionHeading");
				return heading;
			}

			return string.Empty;
		}

		private static IEnumerable<string> ReportWithHeadingsInserted<TItem, THeadingKey>(IEnumerable<TItem> items, Func<THeadingKey, string> getHeading, Func<TItem, string> itemToString, Func<TItem, THeadingKey> headingTransitionKeySelector)
		{
			bool firstItem = true;
			THeadingKey previousItemKey = default;
			foreach (var item in items)
			{
				var currentItemKey = headingTransitionKeySelector(item);
				// Example with headings H, H, "": "=== H ===", m1, m2, "", "=== <general text>
				// ===", m3; a blank line separates groups but is not written before the first
				// heading.
				if (firstItem || !EqualityComparer<THeadingKey>.Default.Equals(currentItemKey, previousItemKey))
				{
					if (!firstItem)
						yield return "";
					yield return getHeading(currentItemKey);
					firstItem = false;
				}
				yield return itemToString(item);
				previousItemKey = currentItemKey;
			}
		}
	}
}
