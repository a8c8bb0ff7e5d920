/*
 * An animation curve resource: one interpolation function shared by a list of channels, each
 * holding a list of points. It either stands alone as a project resource under "animcurves" or is
 * embedded in a track; an embedded curve has no file path of its own, cannot be selected as a
 * prefab and ignores renames. After loading, PostDeserialise2 normalises every channel to at least
 * two points whose x runs from 0 to 1. Property and channel-list changes raise change
 * notifications through the Changeable helpers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using static SolbeTec.Resources.Changeable;
using System.ComponentModel;
using System.Linq;
using System.Collections;
using GMSCLibrary;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract, InspectableClass]
    public class GMAnimCurve : ResourceBase, IResourceContainer, IAmPrefabbable
    {
        public bool isPrefabSelectable { get { return !IsEmbedded; } }

        public IAmPrefabbable.eDefaultPrefabMode DefaultPrefabMode { get { return IAmPrefabbable.eDefaultPrefabMode.Link; } }

        public bool IsEmbedded
        {
            get
            {
                // During a project load every curve reports as standalone; afterwards, embedded
                // means the parent is a GMBaseTrack.
                if (ProjectInfo.IsLoading)
                {
                    return false;
                }
                return parent is GMBaseTrack;
            }
        }
        public uint[] DefaultChannelColours { get { return GMAnimCurve.DEFAULT_CHANNEL_COLOURS; } }
        private static readonly uint[] DEFAULT_CHANNEL_COLOURS =
        {
            0xFFC0690C,
            0xFF2C26CE,
            0xFF0CC03F,
            0xFF0FF0ED,
            0xFF0C98F1,
            0xFFE90CF1,
            0xFFE93CAE,
        };
        // Returns the channel with the passed index. Returns null if there isn't one.
        public GMAnimCurveChannel GetChannel(int _chanIndex)
        {
            // Out-of-range indices, negative ones included, return null instead of throwing.
            if (_chanIndex >= 0 && _chanIndex < channels.Count)
            {
                return channels[_chanIndex];
            }
            return null;
        }

        #region Properties

        [DataMember, Inspectable("AnimCurve_CurveType", Category = "Inspector_Category_Properties", Order = 100, PrefabProp = true)]
        public eAnimCurveType function
        {
            get { return GetValue<eAnimCurveType>(mFunction); }
            set { SetValueAndThrowChangeIn<eAnimCurveType>(value, ref mFunction, this, "function"); }
        }

        #endregion 

        #region Channels

        [DataMember, Inspectable(Category = "Inspector_Category_Channels", CustomLayout = "Inspector_AnimCurve_Channels", AllowCoalesce = false, Order = 200, PrefabProp = false)]
        public ResourceList<GMAnimCurveChannel> channels
        {
            get { return GetValue<ResourceList<GMAnimCurveChannel>>(mChannels); }
            set { SetValueAndAlwaysThrowChangeIn<ResourceList<GMAnimCurveChannel>>(value, ref mChannels, this, "channels"); }
        }

        #endregion

        #region ResourceBase

        public override string GetPath(string _name = null)
        {
            // A standalone curve named "curve1" maps to "curve1.yy" (inside the directory from
            // GetDirectory); an embedded one gets an empty path.
            return IsEmbedded ? String.Empty : (_name ?? name ?? String.Empty) + ".yy";
        }

        public override string GetDirectory(string _name = null)
        {
            return FileIO.PathCombine("animcurves", _name ?? name ?? String.Empty);
        }

        /// <summary>
        /// Returns true without renaming when the curve is inactive, its project is read-only or it
        /// is embedded; a null project counts as writable.
        /// </summary>
        protected override bool Rename(string _newName)
        {
            // If we're not in the resource tree, renaming shouldn't do anything
            if (IsActive)
            {
                if (project?.isReadOnly != true)
                {
                    if (!IsEmbedded)
                    {
                        return base.Rename(_newName);
                    }
                }
            }
            return true;
        }


        public override void PostDeserialise2(GMProject _project)
        {
            base.PostDeserialise2(_project);

            foreach (GMAnimCurveChannel channel in channels)
            {
                // Pads short channels with (0,0) points so the pair checks below and the
                // first/last fix-up always have two points.
                while (channel.points.Count < 2)
                {
                    CurvePoint pt = new CurvePoint(0, 0);
                    channel.points.Add(pt);
                }

                // After the first point at x = 1, later points survive only if they are also at x
                // = 1, differ in y from the point before them, and for Bezier2D do not have th0
                // above 0. Example: x values 0, 0.5, 1, 0.7 lose the 0.7 point, and a second point
                // (1, 2) after (1, 2) is removed.
                bool hitInfinity = false;
                for (int i = 1; i < channel.points.Count; i++) // start after first go because we need two points
                {
                    CurvePoint prev = channel.points[i - 1];
                    CurvePoint cur = channel.points[i];

                    if (hitInfinity)
                    {
                        if (cur.x != 1 || cur.y == prev.y || (this.function == eAnimCurveType.Bezier2D && cur.th0 > 0))
                        {
                            channel.points.RemoveAt(i);
                            // Steps back so the point that shifted into slot i is checked on the
                            // next pass.
                            i--;
                        }
                    }
                    if (cur.x == 1)
                    {
                        hitInfinity = true;
                    }
                }

                CurvePoint firstPoint = channel.points.First();
                CurvePoint lastPoint = channel.points.Last();

                // Only x is clamped; the end points keep their y values.
                if (firstPoint.x != 0)
                {
                    firstPoint.x = 0;
                }

                if (lastPoint.x != 1)
                {
                    lastPoint.x = 1;
                }

                // The parent is set before the channel's own PostDeserialise so that
                // channel.function can read this curve's function.
                channel.parent = this;
                channel.PostDeserialise(_project);
            }
            RemoveBadReferences();
        }

        protected override void SetIChangeableOwners()
        {
            // Links the channel list back to this curve through Owner, the chain ResourceLocator
            // walks to build breadcrumbs.
            if (mChannels != null)
            {
                mChannels.Owner = this;
            }
        }

        #endregion

        #region Channel Manipulation

        /// <summary>
        /// With 3 channels, an index from 0 to 3 inserts at that position; -1 or 5 appends at the
        /// end.
        /// </summary>
        public void AddChannel(GMAnimCurveChannel _channel, int _insertIndex = -1)
        {
            _channel.parent = this;
            if (_insertIndex < 0 || _insertIndex > channels.Count)
            {
                channels.Add(_channel);
            }
            else
            {
                channels.Insert(_insertIndex, _channel);
            }
            Throw_Change("channels", null, true);
        }

        /// <summary>
        /// The channel is deleted and the change raised only when it was actually in the list.
        /// </summary>
        public bool DeleteChannel(GMAnimCurveChannel _channel)
        {
            bool result = channels.Remove(_channel);
            if (result)
            {
                _channel.Delete();
                Throw_Change("channels", null, true);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Only embedded copies are fixed up here: the copy joins the same parent track and its
        /// channels are pointed at the copy.
        /// </summary>
        protected override void DuplicateExtraActions1(ResourceBase newResource, GMProject _destProject)
        {
            if (!IsEmbedded)
            {
                return;
            }

            GMAnimCurve curve = newResource as GMAnimCurve;
            curve.parent = parent;

            foreach (var ch in curve.channels)
            {
                ch.parent = curve;
            }
        }

        protected override void DuplicateExtraActions2(ResourceBase res)
        {
            RemoveBadReferences();
        }

        #region IResourceContainer Members
        public bool ContainsChildren() { return false; }

        public bool ContainsSubResources() { return true; }

        /// <summary>
        /// Returns only this curve's channels through the sort delegate; _recursive is not used.
        /// </summary>
        public IEnumerable<ResourceBase> GetResources(ContainerSortDelegate _sort, bool _recursive)
        {
            return _sort(channels);
        }

        /// <summary>
        /// Channels are managed through AddChannel and DeleteChannel; this generic container route
        /// refuses additions and removals.
        /// </summary>
        public bool AddResource(ResourceBase _res)
        {
            return false;
        }

        public bool RemoveResource(ResourceBase _res)
        {
            return false;
        }

        public bool GetResource(string _resourceName, string _resourcePath, bool _recursive, out ResourceBase _res)
        {
            // If the specified path is not to this <ResourceBase>'s hosted file, we don't contain it at all
            if (!String.IsNullOrWhiteSpace(_resourcePath) && _resourcePath != GetHostedFilePath())
            {
                _res = null;
                return false;
            }

            // An empty or whitespace path matches any host; the curve's own name is checked before
            // its channel names.
            if (_resourceName == name)
            {
                _res = this;
                return true;
            }

            GMAnimCurveChannel channel = channels?.Find(x => x.name == _resourceName);
            if (channel != null)
            {
                _res = channel;
                return true;
            }

            _res = null;
            return false;
        }

        #endregion



        private eAnimCurveType mFunction;
        private ResourceList<GMAnimCurveChannel> mChannels = new ResourceList<GMAnimCurveChannel>();


    }
}
