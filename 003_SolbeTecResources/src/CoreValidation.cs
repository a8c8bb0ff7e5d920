using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace SolbeTec.Resources
{
    public static class CoreValidation
    {
        /// <summary>
        /// The name must be an identifier; uniqueness is checked only when the resource asks for
        /// it. _broadcast is not read here.
        /// </summary>
        public static bool DefaultNameValidator( ResourceBase _resource, string _newName, bool _broadcast )
        {
            // validate name
            if ( false == IsValidVariableName( _newName ) )
            {
                return false;
            }

            // validate uniqueness
            if ( _resource.NameMustBeUnique() && false == ValidateResourceNameIsUnique( _resource, _newName ) )
            {
                return false;
            }

            return true;
        }

        public static bool FolderNameValidator( ResourceBase _resource, string _name, bool _broadcast )
        {
            return ValidateFolderName( _resource, _name );
        }

        public static bool ValidateFolderName( ResourceBase _resource, string _name )
        {
            // A parent that is not a container gives null, and then only the slash check applies.
            IResourceContainer con = _resource.parent as IResourceContainer;
            return CheckValidFolderName( con, _name );
        }

        public static bool CheckValidFolderName( IResourceContainer con, string _name )
        {
            // simple invalid name check
            if ( _name.Contains( '/' ) || _name.Contains( '\\' ) )
            {
                return false;
            }

            // need to check if another folder shares this name
            if ( con != null )
            {
                // Compares names case-sensitively against sibling folders; a folder keeping its
                // own name collides with itself here.
                if ( con.GetResources( ContainerSorting.FoldersOnly, false ).FirstOrDefault( _folderId => _folderId.name == _name ) != null )
                {
                    return false;
                }
            }

            return true;
        }

        // to be valid, a room instance or RoomUI instance has to have a unique instance name, and that
        // checked name has to be a valid identifier string

        // the name is checked against the whole project as well as against the instances of the owning
        // room or RoomUI; an instance that finds itself by name counts as a success rather than a failure
        public static bool ValidateResourceNameIsUnique( ResourceBase _resource, string _name )
        {
			// With no project, every name passes the uniqueness check.
			GMProject proj = ( _resource.project );
            if ( proj != null )
            {
                // room UI can't be named 'RoomUI', since it's confusing with the actual RoomUI type
                if ( false == ( _resource is GMRoomUI ) && _name == "RoomUI" )
                {
                    return false;
                }

                // The project lookup is limited to the resource's own type, so resources of
                // different types may share a name.
                ResourceBase foundByName = proj.FindResourceByName( _name, _resource.GetType() );
                if ( foundByName != null && foundByName != _resource )
                {
                    return false;
                }

                GMRInstance instRes = ( _resource as GMRInstance );
                if ( instRes != null )
                {
                    if ( instRes.OwnerRoom != null )
                    {
                        // Instance names within a room clash regardless of case, unlike the
                        // project lookup.
                        if ( instRes.OwnerRoom.instanceCreationOrder.Find( _res => _name.Equals( _res.name, StringComparison.OrdinalIgnoreCase ) && _res != _resource ) != null )
                        {
                            return false;
                        }
                    }
                    else if ( instRes.OwnerRoomUI != null )
                    {
                        if ( instRes.OwnerRoomUI.AllInstances().FirstOrDefault( _res => _name.Equals( _res.name, StringComparison.OrdinalIgnoreCase ) && _res != _resource ) != null )
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        public static bool IsValidVariableName( string _name )
        {
            if ( string.IsNullOrEmpty( _name ) )
            {
                return false;
            }

            // https://stackoverflow.com/a/4129679
            Regex r = new Regex( "^[a-zA-Z_][a-zA-Z0-9_]*$" );
            return r.IsMatch( _name );
        }

        public static bool IsValidFilename( string _name )
        {
            if ( string.IsNullOrEmpty( _name ) )
            {
                return false;
            }

            // Only checks characters; reserved device names and length are not tested.
            return -1 == _name.IndexOfAny( Path.GetInvalidFileNameChars() );
        }

        public static string MakeValidVariableName( string _name )
        {
            if ( IsValidVariableName( _name ) )
            {
                return _name;
            }

            // If the string starts with a digit, prepend it with an underscore
            if ( Regex.IsMatch( _name, @"^[0-9]" ) )
            {
                _name = "_" + _name;
            }

            // Remove any invalid characters from the string
            string result = "";
            foreach ( char c in _name )
            {
                // char.IsDigit also accepts non-ASCII digits, which the validator's regex rejects.
                if ( char.IsDigit( c ) || ( char.ToLower( c ) >= 'a' && char.ToLower( c ) <= 'z' ) || c == '_' )
                {
                    result += c;
                }
                else
                {
                    // Every rejected character becomes an underscore, so length only ever grows.
                    result += "_";
                }
            }

            return result;
        }
    };
}
