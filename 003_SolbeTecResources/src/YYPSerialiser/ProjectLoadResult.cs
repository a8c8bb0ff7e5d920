/*
 * Results of loading a project: an abstract base with a protected constructor, so only its two
 * subclasses exist. Success carries the loaded project and whether its version was changed;
 * failure carries what was attempted and the exception. The two delegates are callback shapes that
 * take each outcome.
 */
using System;

namespace SolbeTec.Resources.YYPSerialiser
{
    public abstract class ProjectLoadResult
    {
        protected ProjectLoadResult()
        {

        }
    }

    public delegate void ProjectLoadFailureDelegate(ProjectLoadFailure loadFailure);
    public delegate void ProjectLoadSuccessDelegate(ProjectLoadSuccess loadSuccess);

    public class ProjectLoadSuccess : ProjectLoadResult
    {
        public readonly GMProject Project;
        public readonly bool WasVersionChanged;

        public ProjectLoadSuccess(GMProject project, bool wasVersionChanged)
        {
            this.Project = project;
            this.WasVersionChanged = wasVersionChanged;
        }
    }

    public class ProjectLoadFailure : ProjectLoadResult
    {
        public readonly string AttemptedPathOrPrefabPackageId;
        public readonly Exception Exception;

        /// <summary>
        /// The attemptedPath parameter lands in AttemptedPathOrPrefabPackageId, so callers may pass
        /// a .yyp path or a prefab package id.
        /// </summary>
        public ProjectLoadFailure(string attemptedPath, Exception exception)
        {
            this.AttemptedPathOrPrefabPackageId = attemptedPath;
            this.Exception = exception;
        }
    }
}
