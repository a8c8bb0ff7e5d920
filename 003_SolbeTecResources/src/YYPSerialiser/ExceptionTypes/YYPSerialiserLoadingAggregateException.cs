/*
 * Gathers the failures from loading a project or resource. The message is built from the
 * exceptions as passed, while Exceptions holds their flattened leaves. The query methods classify
 * these leaves: version mismatches, whether every failure needs an upgrade or a version change,
 * missing prefabs, or the presence of a given exception type.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GMSCJsonLibrary;
using GMSCLibrary;
using SolbeTec.Resources.Prefabs;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
	public class YYPSerialiserLoadingAggregateException : Exception
	{
		public readonly ImmutableArray<Exception> Exceptions;

		/// <param name="exceptions">AggregateExceptions and their nested exceptions will be flattened</param>
		public YYPSerialiserLoadingAggregateException(ImmutableArray<Exception> exceptions) : base(ErrorSummaryFor((exceptions)))
		{
			Exceptions = ExceptionFlattener.FlattenAggregateExceptions(exceptions).ToImmutableArray();
		}

		public ImmutableList<Exception> VersioningMismatches()
		{
			return  Exceptions.Where((Exception ex) => ex is  GMSCFastReaderRecordVersionMismatchException).ToImmutableList();
		}

		public bool IsInternalUpgradeSituation()
		{
			// Enumerable.All is true for an empty sequence, so with no exceptions this and
			// IsVersionChangeNeededSituation both return true; otherwise every leaf must be a
			// version mismatch with NeedUpgrade true.
			return Exceptions.All((Exception ex) => (ex as GMSCFastReaderRecordVersionMismatchException)?.NeedUpgrade == true);
		}

		public bool IsVersionChangeNeededSituation()
		{
			return Exceptions.All((Exception ex) => ex is GMSCFastReaderRecordVersionMismatchException);
		}

		/// <summary>
		/// The most-recently serialised prefab done with GMS2.3.9 has default prefabs in it (e.g. TileLayer, Sequence, SpriteLayer, etc).
		/// This method will return true if this appears to be the situation.
		/// </summary>
		public bool IsMissingPrefabsSituation(out List<string> out_missingPrefabList)
		{
			// Collects the PrefabId of each PrefabLocatorException; when there are none, the out
			// list is empty rather than null.
			var missingPrefabList = Exceptions.OfType<PrefabLocatorException>()
								 .Select(x => x.PrefabId).ToList();

			out_missingPrefabList = missingPrefabList;

			return missingPrefabList.Any();
		}

		public bool Has<TException>() where TException : System.Exception
		{
			return Exceptions.OfType<TException>().Any();
		}

		/// <summary>
		/// OrderedReport does not flatten, so a nested aggregate contributes its own message here
		/// as a single entry.
		/// </summary>
		static string ErrorSummaryFor(ImmutableArray<Exception> exceptions)
		{
			var builder = new StringBuilder();
			builder.AppendLine("Cannot load project or resource because loading failed with the following errors:");
			foreach(var message in ExceptionReportGenerator.OrderedReport(exceptions, "General errors"))
			{
				builder.AppendLine(message);
			}
			return builder.ToString();
		}
	}
}
