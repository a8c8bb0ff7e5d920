/*
 * Groups other UI containers inside the UI tree, under its own visible and locked flags. It keeps
 * the base class's accepted child types, so it can hold folders, layers and effect layers. The
 * flags are stored through Changeable, while the parent-aware visibility and lock queries are
 * handed to the UILayerLockVis helpers with this folder passed in.
 */
using System.Runtime.Serialization;
using SolbeTec.Inspector;

namespace SolbeTec.Resources
{
    [DataContract]
    public class GMRUIFolder : GMRUIContainer, IUILayerLockVis
    {
        /// <summary>
        /// Raw flag of this folder alone, true by default; the effective state is read through
        /// IsVisible or GetVisibleState.
        /// </summary>
        private bool mVisible = true;
        /// <summary>
        /// This folder's visibility (visible/hidden).
        /// <para>Defaults to 1 (visible).</para>
        /// </summary>
        [DataMember]
        public bool visible
        {
            get
            {
                return Changeable.GetValue<bool>(mVisible);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mVisible, this, "visible", true);
            }
        }

        private bool mLocked = false;
        /// <summary>
        /// This folder's locked state (locked/unlocked).
        /// <para>Defaults to 0 (unlocked).</para>
        /// </summary>
        [DataMember]
        public bool locked
        {
            get
            {
                return Changeable.GetValue<bool>(mLocked);
            }
            set
            {
                Changeable.SetValueAndThrowChangeIn<bool>(value, ref mLocked, this, "locked", true);
            }
        }

        /// <summary>
        /// These delegate to UILayerLockVis, so the answer can differ from the folder's own flags;
        /// the out flags tell whether a parent caused the hidden or locked state.
        /// </summary>
        public bool IsVisible => UILayerLockVis.IsVisible(this);

        public bool GetVisibleState(out bool _isHiddenByParent)
        {
            return UILayerLockVis.GetVisibleState(this, out _isHiddenByParent);
        }

        public bool IsLocked => UILayerLockVis.IsLocked(this);

        public bool GetLockedState(out bool _isLockedByParent)
        {
            return UILayerLockVis.GetLockedState(this, out _isLockedByParent);
        }
    }
}
