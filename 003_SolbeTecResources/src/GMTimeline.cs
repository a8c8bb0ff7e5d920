/*
 * Represents a timeline resource as a list of moments, each carrying an event whose code file
 * belongs to the timeline. The list setter moves the change subscription from the old list to the
 * new one, and any change re-registers the timeline with the project watcher. As a resource
 * container, it exposes the moments and their events as sub-resources for lookup, listing and
 * removal. As a text provider, it lists the events' document links in moment order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using static SolbeTec.Resources.Changeable;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMTimeline : ResourceBase, IResourceContainer, IProvideText
    {
        #region Prefab Support

        public bool isPrefabSelectable => true;

        #endregion

        #region Properties

        private ResourceList<GMMoment> mMomentList = new ResourceList<GMMoment>();

        [DataMember]
        public ResourceList<GMMoment> momentList
        {
            get { return GetValue(mMomentList); }
            // Unsubscribing must come before the assignment, because afterwards mMomentList
            // already points at the new list and the old list would keep calling back.
            set
            {
                mMomentList?.StopWatchingForChange(OnMomentListChanged); //Stop Listening to the old List
                SetValueAndAlwaysThrowChangeIn(value, ref mMomentList, this);
                mMomentList?.StartWatchingForChange(OnMomentListChanged); // Start listening to the new list
            }
        }

        private void OnMomentListChanged(object _sender, string _property)
        {
            // Without a project there is no watcher to update; otherwise the timeline is deleted
            // from the watcher and added back.
            if (project != null)
            {
                project.Watcher.DeleteResource(this);
                project.Watcher.AddResource(this);
            }
        }
        #endregion

        #region Overridden Methods

        public override List<string> GetAllFilePaths()
        {
            // Lists the timeline's own file first, then the code file of each moment's event.
            var files = new List<string>() { GetPath() };
            foreach (GMMoment moment in momentList)
            {
                files.Add(moment.evnt.GetCodePath());
            }
            return files;
        }

        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);
            // Each moment gets its parent set before its own PostDeserialise runs, and bad
            // references are removed only once all moments are done.
            foreach (GMMoment moment in momentList)
            {
                moment.parent = this;
                moment.PostDeserialise(_project);
            }
            RemoveBadReferences();
        }

        protected override void SetIChangeableOwners()
        {
            if (momentList != null)
                momentList.Owner = this;
        }

        #region Get Directory / FilePaths

        public override string GetDirectory(string _name = null)
        {
            return FileIO.PathCombine("timelines", _name ?? name ?? "");
        }
        #endregion
        #endregion
        #region IResourceContainer Implementation

        public bool ContainsChildren()
        {
            return false;
        }
        public bool ContainsSubResources()
        {
            return true;
        }
        /// <summary>
        /// Flattens each moment, followed by its event, into one list and hands it to _sort;
        /// _recursive has no effect.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            var result = new List<ResourceBase>();
            foreach (GMMoment moment in momentList)
            {
                result.Add(moment);
                result.Add(moment.evnt);
            }
            return _sort(result);
        }
        /// <summary>
        /// Moments cannot be added through the container interface, so this always reports false.
        /// </summary>
        public bool AddResource(ResourceBase _res)
        {
            return false;
        }
        public bool RemoveResource(ResourceBase _res)
        {
            // Only moments are compared, so passing an event returns false. The method returns
            // right after the removal, so the loop does not go on over the changed list.
            foreach (GMMoment moment in momentList)
            {
                if (_res == moment)
                {
                    momentList.Remove(moment);
                    return true;
                }
            }
            return false;
        }
        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // A path that is given must be this timeline's own hosted file path
            if (string.IsNullOrWhiteSpace(_resourcePath) == false && _resourcePath != GetHostedFilePath())
            {
                _res = null;
                return false;
            }

            // Matches the timeline's own name first, then for each moment its own name before its
            // event's name; the first match wins.
            if (_resourceName == name){_res = this;return true;}
            foreach (GMMoment moment in momentList)
            {
                if (_resourceName == moment.name)
                {
                    _res = moment;
                    return true;
                }
                if (_resourceName == moment.evnt.name)
                {
                    _res = moment.evnt;
                    return true;
                }
            }
            _res = null;
            return false;
        }
        #endregion
        #region IProvideText

        /// <summary>
        /// Links are sorted by each moment's moment value, so they follow timeline order rather
        /// than list order.
        /// </summary>
        IReadOnlyList<DocumentLink> IProvideText.DocumentLinks => momentList.OrderBy(x => x.moment).Select(x => x.evnt.DocumentLink).ToList();

        string IProvideText.CreateNewDocumentCommand => "gmtimeline_create_new_document";

        string IProvideText.DeleteDocumentCommand => "gmtimeline_delete_document";

        string IProvideText.DocumentContextMenuCommand => "gmtimeline_document_context_menu";

        string IProvideText.DocumentLinksSourceProperty => nameof(momentList);

        #endregion

        /// <summary>
        /// Each moment is deleted before the timeline's own base delete; a null list skips straight
        /// to the base step.
        /// </summary>
        public override void Delete()
        {
            if (momentList != null)
            {
                foreach (GMMoment m in momentList)
                    m.Delete();
            }
            base.Delete();
        }
    }
}
