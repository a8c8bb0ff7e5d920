using System;
using System.Diagnostics;

namespace SolbeTec.Core.Utils
{
  [DebuggerStepThrough()]
  public static class YYDebug
  {
    //------------------------------------------
    public static void BreakDebugger(string _reason=null,
      [System.Runtime.CompilerServices.CallerMemberName]  string _caller    = null,
      [System.Runtime.CompilerServices.CallerFilePath]    string _filepath  = null,
      [System.Runtime.CompilerServices.CallerLineNumber]  int    _line      = 0
    )
    {
      Log.WriteLine(eLog.Developer, "####################################");
      Log.WriteLine(eLog.Developer, "Break in {0} ({1}:{2})", _caller, MacroPath.GetFileNameWithoutExtension(_filepath), _line);
      if (_reason != null)
      {
        Log.WriteLine(eLog.Developer, "Reason: " + _reason);
      }
      Log.WriteLine(eLog.Developer, "####################################");
#if !MOBILE
      Debugger.Break();
#endif
    }
    //------------------------------------------
    public static void Assert(
      bool _assert,
      string _reason = null,
      [System.Runtime.CompilerServices.CallerMemberName]  string _caller = null,
      [System.Runtime.CompilerServices.CallerFilePath]    string _filepath = null, 
      [System.Runtime.CompilerServices.CallerLineNumber]  int    _line = 0
    )
    {
      if(!_assert)
      {
        Log.WriteLine(eLog.Developer, "####################################");
        Log.WriteLine(eLog.Developer, "Assert in {0} ({1}:{2})", _caller, MacroPath.GetFileNameWithoutExtension(_filepath), _line);
        if (_reason != null)
        {
          Log.WriteLine(eLog.Developer, "Reason: " + _reason);
        }
        Log.WriteLine(eLog.Developer, "####################################");
      }
    }
    //------------------------------------------
    public static void CastFailed(string _message,
      [System.Runtime.CompilerServices.CallerMemberName]  string _caller    = null,
      [System.Runtime.CompilerServices.CallerFilePath]    string _filepath  = null, 
      [System.Runtime.CompilerServices.CallerLineNumber]  int    _line      = 0
    )
    {
      YYDebug.BreakDebugger("CastFailed - " + _message);
      Log.WriteLine(eLog.Critical, "Type Cast Failed: {0} [{1}, {2}, {3}]", _message,  _caller, _filepath, _line);
    }
    //------------------------------------------
    public static void MissingLayout(string _layoutName,
      [System.Runtime.CompilerServices.CallerMemberName]  string _caller    = null,
      [System.Runtime.CompilerServices.CallerFilePath]    string _filepath  = null, 
      [System.Runtime.CompilerServices.CallerLineNumber]  int    _line      = 0
    )
    {
      YYDebug.BreakDebugger("MissingLayout - " + _layoutName);
      Log.WriteLine(eLog.Critical, "Missing Layout: {0} [{1}, {2}, {3}]", _layoutName, _caller, _filepath, _line);
    }
    public static void MissingLayout(string _layoutName, int _line) { MissingLayout(_layoutName, null, null, _line); }
    //------------------------------------------
    public static void PrintException(
      string _message,
      Exception _e,
      [System.Runtime.CompilerServices.CallerMemberName]  string _caller    = null,
      [System.Runtime.CompilerServices.CallerFilePath]    string _filepath  = null, 
      [System.Runtime.CompilerServices.CallerLineNumber]  int    _line      = 0
      )
    {
      YYDebug.BreakDebugger("Exception - " + _message);
      Log.WriteLine(eLog.Critical, "{0}: {1} [{2}, {3}, {4}]", _message, _e, _caller, _filepath, _line);
    }//------------------------------------------

  } // class YYDebug
}
