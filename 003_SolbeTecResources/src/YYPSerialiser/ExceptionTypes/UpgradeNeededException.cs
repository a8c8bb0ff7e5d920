/*
 * Reports that a project or its linked prefab libraries need upgrading before loading. It keeps
 * the loading failures, a reversion flag and the .yyp path, and its message puts the path before
 * the loading summary.
 */
using System;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
	public class UpgradeNeededException : Exception, IExceptionHeading
	{
		public readonly YYPSerialiserLoadingAggregateException LoadingExceptions;
		public readonly bool HasReversioned;
		public readonly string YYPPath;

		public UpgradeNeededException(YYPSerialiserLoadingAggregateException loadingExceptions, bool hasReversioned, string yypPath) : base(
			yypPath + ": Cannot load project because it, or its linked prefab libraries, need upgrading.\n" + loadingExceptions.Message)
		{
			LoadingExceptions = loadingExceptions;
			HasReversioned = hasReversioned;
			YYPPath = yypPath;
		}

		public string GetHeading()
		{
			return "Files where resource version upgrades are needed";
		}
	}
}
