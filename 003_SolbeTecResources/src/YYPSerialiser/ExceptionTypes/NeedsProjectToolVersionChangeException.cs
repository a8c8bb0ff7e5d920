/*
 * An exception for a project that can only be loaded after ProjectTool.EXE changes its version. It
 * carries the aggregate of loading exceptions, whether a reversion happened and the .yyp path, and
 * GetHeading supplies a fixed group title through IExceptionHeading.
 */
using System;
using Exception = System.Exception;
using GMSCLibrary;

namespace SolbeTec.Resources.YYPSerialiser.ExceptionTypes
{
    public class NeedsProjectToolVersionChangeException : Exception, IExceptionHeading
    {
        public readonly YYPSerialiserLoadingAggregateException LoadingExceptions;
        public readonly bool HasReversioned;
        public readonly string YYPPath;

        /// <summary>
        /// The message is the path, a fixed sentence, a newline, then the aggregate's own message.
        /// Because loadingExceptions.Message is read in the base call, a null loadingExceptions
        /// throws NullReferenceException before the body runs.
        /// </summary>
        public NeedsProjectToolVersionChangeException(YYPSerialiserLoadingAggregateException loadingExceptions, bool hasReversioned, string yypPath)
            : base( yypPath + ": Cannot load this new project because it needs version changing with ProjectTool.EXE\n" + loadingExceptions.Message)
        {
            this.LoadingExceptions = loadingExceptions;
            this.HasReversioned = hasReversioned;
            this.YYPPath = yypPath;
        }

        public string GetHeading()
        {
            return "Resources that need ProjectTool.EXE to apply a version change";
        }
    }
}
