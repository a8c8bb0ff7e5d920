/*
 * Routes warning, error, fatal, debug, info and IDE messages through replaceable static delegate
 * hooks, so the host decides how each kind is shown. Each Show method calls its hook directly
 * without a null check. Either SetDefaultMessageFunctions or the host must assign a hook before
 * its Show method is called, or a NullReferenceException is thrown.
 */
using System;

namespace SolbeTec.Resources
{
    public static class MessageIO
    {
        public delegate void ShowWarningDelegate( string _message );
        public delegate void ShowErrorDelegate( string _message );
        public delegate void ShowFatalErrorDelegate( string _message );
        public delegate void ShowDebugInfoDelegate( string _message );
        public delegate void ShowInfoDelegate( string _message );
        public delegate void ShowIDEMessageDelegate( IDEMessageType _type, string _title, string _message, string[] _args );

        /// <summary>
        /// Values count up from Warning = 0, so Error = 1, FatalError = 2, Debug = 3 and Info = 4.
        /// </summary>
        public enum IDEMessageType
        {
            Warning = 0,
            Error,
            FatalError,
            Debug,
            Info
        };

        /// <summary>
        /// These are public fields, so any code can replace a hook, and plain assignment discards
        /// the handler it replaces.
        /// </summary>
        public static ShowWarningDelegate onShowWarning;
        public static ShowErrorDelegate onShowError;
        public static ShowFatalErrorDelegate onShowFatalError;
        public static ShowDebugInfoDelegate onShowDebugInfo;
        public static ShowInfoDelegate onShowInfo;
        public static ShowIDEMessageDelegate onShowIDEMessage;

        public static void ShowWarning( string _message )
        {
            onShowWarning( _message );
        }

        public static void ShowError( string _message )
        {
            onShowError( _message );
        }

        // Show an error that shouldn't really happen
        public static void ShowFatalError( string _message )
        {
            onShowFatalError( _message );
        }

        public static void ShowDebugInfo( string _message )
        {
            onShowDebugInfo( _message );
        }

        public static void ShowInfo( string _message )
        {
            onShowInfo( _message );
        }

        public static void ShowIDEMessage( IDEMessageType _type, string _title, string _message, string[] _args )
        {
            onShowIDEMessage( _type, _title, _message, _args );
        }

        /// <summary>
        /// Overwrites all six hooks with console writers, replacing anything assigned earlier.
        /// </summary>
        public static void SetDefaultMessageFunctions()
        {
            onShowWarning = ( _message ) => { Console.WriteLine( "Core Resources : Warning - " + _message ); };
            onShowError = ( _message ) => { Console.WriteLine( "Core Resources : Error - " + _message ); };
            onShowFatalError = ( _message ) => { Console.WriteLine( "Core Resources : Fatal Error - " + _message ); };
            onShowDebugInfo = ( _message ) => { Console.WriteLine( "Core Resources : Debug Info - " + _message ); };
            onShowInfo = ( _message ) => { Console.WriteLine( "Core Resources : Info - " + _message ); };
            // _args must be non-null, because string.Join throws on a null array; for example,
            // title "T", message "M" and args ["a","b"] print "Core Resources : IDE Message - T :
            // M ( a, b )".
            onShowIDEMessage = ( IDEMessageType _type, string _title, string _message, string[] _args ) => { Console.WriteLine( "Core Resources : IDE Message - " + _title + " : " + _message + " ( " + string.Join( ", ", _args ) + " )" ); };
        }
    }
};
