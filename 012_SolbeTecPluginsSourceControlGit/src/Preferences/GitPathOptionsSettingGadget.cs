/*
 * Provides the preferences editor for a GitPathOptionsSetting, with a file picker for the tool
 * executable and a text box for its arguments. Initialise reads the current setting and whether
 * the preference is for a merge or a diff tool, then loads the layout and wires the gadgets.
 * Picking a file whose path names a known tool fills the options box with that tool's argument
 * template. GetSettings checks that the chosen executable exists and returns a new setting when
 * anything changed, otherwise the original.
 */
using System.Linq;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.GUI.Layout;
using SolbeTec.GUI.Gadgets.Settings;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
  [SettingsGadget(ePrefType.SourceControlGitMergeToolOptions, typeof(GitPathOptionsSetting))]
  class GitPathOptionsSettingGadget : Grid, ISettingsGadget
  {
    private const string GadgetStyleName = "sourcecontrolgit_mergetooloptions";
    private const string GadgetLayoutName = "SourceControlGitMergeToolOptions";

    private GitPathOptionsSetting _settings;
    private FileInputGadget _fileInputGadget;
    private TextBox _optionsTextBox;

    private string _warningTitle;
    private string _warningMessage;

    /// <summary>
    /// True only when the preference's first attribute parameter is exactly "MergeTool". Otherwise
    /// the gadget edits a diff tool, which changes both the warning text and the argument
    /// templates.
    /// </summary>
    private bool _isMergeTool;

    public WeakEvent<InputValueChanged> OnValueChanged { get; set; }
    public WeakEvent<InputValueChanged> OnForceSave { get; set; }

    public void Initialise(Preference preference, Resources.IdReference optionsResourceId)
    {
      StyleName = GadgetStyleName;

      _settings = (GitPathOptionsSetting)preference.value;
      _warningTitle = "sourcecontrolgit_externaltoolerror";
      _isMergeTool = "MergeTool" == (string)preference.Attributes.parameters.FirstOrDefault();

      if (_isMergeTool)
        _warningMessage = "sourcecontrolgit_nomergetool";
      else
        _warningMessage = "sourcecontrolgit_nodifftool";
      AddLayout(LayoutManager.RetrieveLayout(LayoutManager.RetrieveLayoutID(GadgetLayoutName)));

      OptionsLayoutCreated();
    }

    private void OptionsLayoutCreated()
    {
      _fileInputGadget = FindGadget<FileInputGadget>("merge_tool");
      _optionsTextBox = FindGadget<TextBox>("merge_options");

      if (_settings != null)
      {
        if (_fileInputGadget != null)
          _fileInputGadget.Text = _settings.Path;
        if (_optionsTextBox != null)
          _optionsTextBox.Text = _settings.Options;
      }

      if (_fileInputGadget != null)
      {
        _fileInputGadget.AppsAsFolder = false;

        // On macOS, a picked bundle X.app is rewritten to X.app/Contents/MacOS/ plus the bundle's
        // name without its extension. The options template is then chosen from the final path.
        _fileInputGadget.OnValueChanged += delegate (string value)
        {
          if (value.EndsWith(".app", System.StringComparison.InvariantCultureIgnoreCase) == true)
          {
            if (global::Core.CoreOS.System.Platform.OSType == global::Core.CoreOS.System.OSType.OSX)
            {
              _fileInputGadget.Text = string.Format("{0}/Contents/MacOS/{1}", value, MacroPath.GetFileNameWithoutExtension(value));
            }
          }
          CreateOptions();
        };
      }

      // Forwarding is wired only if OnValueChanged was already set when Initialise ran. A handler
      // set afterwards receives no events.
      if (OnValueChanged != null)
      {
        if (_fileInputGadget != null)
          _fileInputGadget.OnValueChanged += delegate(string value)
          {
            OnValueChanged.Throw(value);
          };
        if (_optionsTextBox != null)
          _optionsTextBox.OnValueChanged += delegate(string value)
          {
            OnValueChanged.Throw(value);
          };
      }
    }

    private void CreateOptions()
    {
      if (_isMergeTool == true)
      {
        CreateMergeOptions();
      }
      else
      {
        CreateDiffOptions();
      }
    }

    /// <summary>
    /// Matches the lower-cased path against tool names in this order, and the first hit wins. A
    /// path naming no listed tool leaves the user's options untouched, and the ${scm_...}
    /// placeholders are written literally.
    /// </summary>
    private void CreateMergeOptions()
    {
      if (_fileInputGadget.Text.ToLower().Contains("kdiff3"))
        _optionsTextBox.Text = "\"${scm_theirs}\" \"${scm_mine}\" -o \"${scm_merged}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("meld"))
        _optionsTextBox.Text = "\"${scm_mine}\" \"${scm_merged}\" \"${scm_theirs}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("notepad"))
        _optionsTextBox.Text = "\"${scm_merged}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("tortoisemerge") || _fileInputGadget.Text.ToLower().Contains("tortoisegitmerge"))
        _optionsTextBox.Text = "/base:\"${scm_base}\" /theirs:\"${scm_theirs}\" /mine:\"${scm_mine}\" /merged:\"${scm_merged}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("diffmerge"))
        _optionsTextBox.Text = "\"${scm_mine}\" \"${scm_merged}\" \"${scm_theirs}\"";
    }

    /// <summary>
    /// Uses the same matching as CreateMergeOptions, but with two-file templates. There is no
    /// notepad entry, so for such a path the options stay as they are.
    /// </summary>
    private void CreateDiffOptions()
    {
      if (_fileInputGadget.Text.ToLower().Contains("kdiff3"))
        _optionsTextBox.Text = "\"${scm_base}\" \"${scm_theirs}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("meld"))
        _optionsTextBox.Text = "\"${scm_base}\" \"${scm_theirs}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("tortoisemerge") || _fileInputGadget.Text.ToLower().Contains("tortoisegitmerge"))
        _optionsTextBox.Text = "/base:\"${scm_base}\" /theirs:\"${scm_theirs}\"";
      else if (_fileInputGadget.Text.ToLower().Contains("diffmerge"))
        _optionsTextBox.Text = "\"${scm_base}\" \"${scm_theirs}\"";
    }

    /// <summary>
    /// An empty or whitespace path skips the existence check. A non-empty path that does not exist
    /// shows the warning and returns the original setting, dropping the edit. Otherwise a new
    /// object is returned only when the path or options differ.
    /// </summary>
    public object GetSettings()
    {
      if (!string.IsNullOrWhiteSpace(_fileInputGadget.Text) &&
          FileAPI.FileSystem.FileExists(_fileInputGadget.Text).wait() != global::Core.CoreOS.FileAPI.FileError.NO_ERROR)
      {
        MessageDialog.ShowWarning(_warningTitle, _warningMessage);
      }
      else if (_settings.Path != _fileInputGadget.Text || _settings.Options != _optionsTextBox.Text)
      {
        return new GitPathOptionsSetting { Path = _fileInputGadget.Text, Options = _optionsTextBox.Text };
      }

      return _settings;
    }

    public void UpdateValue(Preference preference)
    {
    }

  }
}
