/*
 * Holds a Git external tool setting as two strings, the executable path and its command-line
 * options, and raises PropertyChanged whenever either one is assigned.
 */
using SolbeTec.Core.Utils.Preferences;

namespace SolbeTec.Plugins.SourceControlGit.Preferences
{
  public class GitPathOptionsSetting : System.ComponentModel.INotifyPropertyChanged
  {
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    
    /// <summary>
    /// Stores the value first and then raises PropertyChanged with the caller's property name. This
    /// happens on every set, even when the value is unchanged.
    /// </summary>
    protected void SetProperty<T>(ref T property, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      property = value;
      PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    private string _path = string.Empty;

    [Prefs("ToolPath", "Path to Merge Tool", "sourcecontrolgit_mergetoolpath", ePrefType.SourceControlGitMergeToolPath)]
    public string Path
    {
      get { return _path; }
      set { SetProperty(ref _path, value); }
    }
    private string _options = string.Empty;

    [Prefs("ToolOptions", "Merge Tool Options", "sourcecontrolgit_mergetooloptions", ePrefType.String)]
    public string Options
    {
      get { return _options; }
      set { SetProperty(ref _options, value); }
    }

  }
}
