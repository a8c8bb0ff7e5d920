using SolbeTec.Core.Utils.Preferences;
using System;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.Sequences;

namespace Gallanex.Modules.Sequence
{
    /// <summary>
    /// Sequence editor user settings; properties with a Prefs attribute are tied to stored
    /// preference paths, the rest only hold constructor defaults.
    /// </summary>
    public class SequencePrefs
    {
        //---Preference paths
        public const String ParameterAddedDialog = "machine.Sequences.Confirm Dialogs.Parameter Added Dialog";
        public const String DeleteTagDialog = "machine.Sequences.Confirm Dialogs.Delete Tag Dialog";

        public const String CanvasThickness = "machine.Sequences.Chain Thickness";
        public const String CanvasChainColor = "machine.Sequences.Chain Color";
        public const String CanvasChainSegments = "machine.Sequences.Chain Segments";

        /// <summary>
        /// Same path as the Prefs attribute on TranslationPathInsertionMargin; change both
        /// together.
        /// </summary>
        public const String TranslationPathDistance = "machine.Sequences.Translation Path Insertion";

        public const String AddActionConfirmationResponse = "machine.Sequences.Add Action Dialog";

        /// <summary>
        /// Same path as the Prefs attribute on CreateDefaultParameterTracks; change both together.
        /// </summary>
        public const String CreateDefaultParameterTracksPref = "machine.Sequences.Create Default Parameter Tracks";

        /// <summary>
        /// Same path as the Prefs attribute on AutoStretchTracks; change both together.
        /// </summary>
        public const String AutoStretchTracksPref = "machine.Sequences.Automatically Stretch Newly Added Assets";

        /// <summary>
        /// Same path as the Prefs attribute on SmartGuidePrefs; change both together.
        /// </summary>
        public const String SmartGuideSettingsPref = "machine.Sequences.Smart Guides";

        public SequencePrefs()
        {
            // Start inside the 2 to 128 range declared on the Prefs attribute for this property.
            TranslationPathInsertionMargin = 6;
            OverlapGadgetDelayMs = 1000;
            // Constructor values are the defaults seen before any stored preference is applied.
            PauseClickCanvasPref = true;
            // Dialog choices start as AlwaysReject, except ConfirmEmbedCurve, which starts as Ask.
            AddActionConfirmation = ConfirmDialog.eStandardAcceptancePreference.AlwaysReject;
            ShowParameterAddedDialog = ConfirmDialog.eStandardAcceptancePreference.AlwaysReject;
            ShowTagRemoveDialog = ConfirmDialog.eStandardAcceptancePreference.AlwaysReject;
            EventConvertDnDChoice = ConfirmDialog.eStandardAcceptancePreference.AlwaysReject;
            EventDeletionChoice = ConfirmDialog.eStandardAcceptancePreference.AlwaysReject;
            ConfirmEmbedCurve = ConfirmDialog.eStandardConfirmPreference.Ask;
            ConfirmConvertKeys = ConfirmDialog.eStandardAcceptancePreference.AlwaysReject;
            CurveTrackHeight = eCurveTrackHeight.Small;
            CreateDefaultParameterTracks = false;
            // Start with a settings object so SmartGuidePrefs is not null before any stored value
            // is loaded.
            SmartGuidePrefs = new SmartGuideSettings();
        }

        /// <summary>
        /// Unlike the "machine." paths elsewhere in this class, this path and the overlap delay
        /// path start with "cloud.".
        /// </summary>
        [Prefs("cloud.Sequences.Stop Playback Canvas Click", "Pause when clicking on canvas", "SequenceEditor_Pref_PauseCanvas", ePrefType.Boolean)]
        public Boolean PauseClickCanvasPref { get; set; }

        /// <summary>
        /// Delay in milliseconds; it starts at 1000, so one second.
        /// </summary>
        [Prefs("cloud.Sequences.Overlap Selection Delay", "Overlap Selection Delay (Milliseconds)", "SequenceEditor_Pref_OverlapDelay", ePrefType.Integer)]
        public Int32 OverlapGadgetDelayMs { get; set; }

        /// <summary>
        /// Whether to show the "Parameter Added" Dialog
        /// </summary>
        public ConfirmDialog.eStandardAcceptancePreference ShowParameterAddedDialog { get; set; }

        /// <summary>
        /// whether to show the "Tag Removed" dialog
        /// </summary>
        public ConfirmDialog.eStandardAcceptancePreference ShowTagRemoveDialog { get; set; }

        /// <summary>
        /// Whether to switch the asset for default behaviours
        /// </summary>
        public ConfirmDialog.eStandardAcceptancePreference EventConvertDnDChoice { get; set; }

        /// <summary>
        /// Whether to merge quietly every time, put up the dialog at all times or do nothing at all times
        /// </summary>
        public ConfirmDialog.eStandardAcceptancePreference EventDeletionChoice { get; set; }

        /// <summary>
        /// how many pixels either side of a translation path segment centre a point insertion is accepted
        /// </summary>
        [Prefs("machine.Sequences.Translation Path Insertion", "Translation path point insertion margin", "SequencePref_TranslationPathInsertion", ePrefType.Integer, 2, 128)]
        public int TranslationPathInsertionMargin { get; set; }

        /// <summary>
        /// Set by its initializer rather than the constructor, and no Prefs attribute ties it to a
        /// path.
        /// </summary>
        public int ChainRenderingSoftness { get; set; } = 48;

        /// <summary>
        /// Should the user get asked to confirm if we add actions to the timeline
        /// </summary>
        public ConfirmDialog.eStandardAcceptancePreference AddActionConfirmation { get; set; }

        /// <summary>
        /// Should the user get asked to confirm if we convert a keyframe curve to individual keyframes
        /// </summary>
        [Prefs("machine.Sequences.Confirm Dialogs.ConvertKeys", "confirm choice for converting to keys", "SequencePref_ConvertToKeys", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardAcceptancePreference ConfirmConvertKeys { get; set; }

        /// <summary>
        /// should we create default curve tracks when new resources arrive
        /// </summary>
        [Prefs("machine.Sequences.Create Default Parameter Tracks", "Create default parameters for all assets added", "SequencePref_CreateDefaultParameterTracks", ePrefType.Boolean)]
        public Boolean CreateDefaultParameterTracks { get; set; }

        /// <summary>
        /// should newly added assets be stretched automatically
        /// </summary>
        [Prefs("machine.Sequences.Automatically Stretch Newly Added Assets", "Create default parameters for all assets added", "SequencePref_AutoStretchResources", ePrefType.Boolean)]
        public Boolean AutoStretchTracks { get; set; }

        /// <summary>
        /// How tall should the curve tracks be in the dopesheet
        /// </summary>
        [Prefs("machine.Sequences.CurveTrackHeight", "Height of anim curve track in dopesheet", "SequencePref_CurveTrackHeight", ePrefType.Enum, false, false)]
        public eCurveTrackHeight CurveTrackHeight { get; set; }

        /// <summary>
        /// This preference deals with the distance from guidelines allowed that will trigger a snap
        /// </summary>
        [Prefs("machine.Sequences.Smart Guides", "smart guide settings", null, ePrefType.Object, false, false)]
        public SmartGuideSettings SmartGuidePrefs { get; set; }

        /// <summary>
        /// This uses eStandardConfirmPreference, not eStandardAcceptancePreference like the other
        /// dialog choices, so its values do not line up with theirs.
        /// </summary>
        [Prefs("machine.Sequences.Confirm Dialogs.EmbedCurve", "confirm choice for embedding edited keyframe curve", "SequencePref_ConfirmEmbed", ePrefType.Enum, false, false)]
        public ConfirmDialog.eStandardConfirmPreference ConfirmEmbedCurve { get; set; }
    }
}
