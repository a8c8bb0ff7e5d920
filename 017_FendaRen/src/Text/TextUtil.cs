/*
 * Static helpers for single lines of editor text. They cover indentation measured in virtual
 * columns with tab stops, token boundaries for cursor movement, and the word or token at a
 * position. Wherever virtual columns are counted, a tab advances to the next multiple of the tab
 * length. The word, token and text-element helpers use StringInfo.ParseCombiningCharacters, so
 * they step over combining sequences and surrogate pairs as single elements. Token movement sorts
 * chars into word chars (letters, digits, underscore), white space, and everything else.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace FendaRen.Text
{
    // Provides utility functions for text.
    public class TextUtil
    {
        // Virtual white space
        // --------------------
        // Virtual white space is number of columns with white space required to line
        // up text on the next line, so "this" and "short" line up in virtual space
        // an indent of 4:
        // 0123456789
        // this
        // \tshort
        public static int FirstNonWhiteSpaceIndex( string _text )
        {
            // Counts leading white-space chars. Empty or all-white-space text returns its full
            // length.
            int result = 0;
            foreach( char c in _text )
            {
                if( char.IsWhiteSpace( c ) == false )
                {
                    break;
                }
                result++;
            }
            return result;
        }

        public static bool ContainsNonWhiteSpace( string _text )
        {
            foreach( char c in _text )
            {
                if( char.IsWhiteSpace( c ) == false )
                {
                    return true;
                }
            }
            return false;
        }

        public static int FirstNonWhiteSpaceVirtualIndex( string _text, int _tabLen, out int _charCount )
        {
            // Returns the virtual column of the first non-white-space char and sets _charCount to
            // the number of chars before it. For example, tab length 4 and "\t  x" gives column 6
            // with 3 chars. All-white-space or empty text returns -1 with a count of 0.
            int result = 0;
            int charCount = 0;
            bool bFound = false;
            foreach( char c in _text )
            {
                if( char.IsWhiteSpace( c ) == false )
                {
                    bFound = true;
                    break;
                }

                charCount++;

                if( c == '\t' )
                {
                    // A tab moves to the next stop; from column 5 with tab length 4, it adds 3 to
                    // reach 8.
                    result += _tabLen - ( result % _tabLen );
                }
                else
                {
                    result++;
                }
            }

            if( bFound )
            {
                _charCount = charCount;
                return result;
            }

            _charCount = 0;
            return -1;
        }

        public static int VirtualWhiteSpaceToCharIndex( string _text, int _vws, int _tabLen )
        {
            // Walks the leading white space until at least _vws columns are covered or a
            // non-white-space char is reached, and returns the char index it stopped at. A tab
            // that jumps past the target is still consumed: target 2 on "\tx" with tab length 4
            // returns 1.
            int vwsCount = 0;
            int result = 0;
            for( result = 0; result < _text.Length; result++ )
            {
                char c = _text[ result ];
                if( char.IsWhiteSpace( c ) == false || vwsCount >= _vws )
                {
                    break;
                }

                if( c == '\t' )
                {
                    vwsCount += _tabLen - ( vwsCount % _tabLen );
                }
                else
                {
                    vwsCount++;
                }
            }
            return result;
        }

        // UntabDeleteCount 
        // returns the number of chars to delete so that the non white space starts at the previous tab stop
        public static int UntabDeleteCount( string _text, int _tabLen, out int _delFrom )
        {
            int vws;
            int vwStart = TextUtil.FirstNonWhiteSpaceVirtualIndex( _text, _tabLen, out vws );
            // The target is the tab stop before the first text column. For text already at column
            // 0, integer division truncates -1/_tabLen to 0, so nothing is deleted.
            int targetVWS = ( ( vwStart - 1 ) / _tabLen ) * _tabLen;

            // track forwards to find charIndex for the target vws
            vwStart = 0;
            // Walks the leading white space to the char index where the target stop is reached;
            // the chars from there up to the text are the ones to delete. For example, tab length
            // 4 and six spaces before "x": the start is column 6, the target is 4, and the walk
            // stops at index 4, so _delFrom is 4 and 2 chars are deleted.
            int i = 0;
            for( i = 0; i < vws; i++ )
            {
                if( vwStart >= targetVWS )
                {
                    break;
                }

                if( _text[ i ] == '\t' )
                {
                    vwStart += _tabLen - ( vwStart % _tabLen );
                }
                else
                {
                    vwStart++;
                }
            }

            _delFrom = i;
            return vws - i;
        }

        // case sensitive match for a string after the first non-whitespace char in a string.
        // returns the index of the match start, or -1 if no match was found.

        public static int NonWhiteSpaceStartsWithString( string _text, string _str )
        {
            // Only the first non-white-space position is tested, so a match that occurs later
            // still gives -1. The length check keeps Substring within the text.
            int result = -1;
            for( int i = 0; i < _text.Length; i++ )
            {
                if( char.IsWhiteSpace( _text[ i ] ) == false )
                {
                    if( (i > _text.Length-_str.Length) || ( _text.Substring( i, _str.Length ).Equals( _str ) == false ) )
                    {
                        break;
                    }
                    result = i;
                    break;
                }
            }
            return result;
        }

        // if _pos is at start of a token, move to just after the token and also skip whitespace
        public static int NextTokenIndex( string _text, int _pos )
        {
            // At or past the last char, this returns the text length. Otherwise it skips the run
            // of chars in the same category as the one at _pos, then any white space after it.
            // Once white space is seen, type becomes -1, so the next non-white-space char ends the
            // walk. For example, "foo  bar" from 0 returns 5.
            if( _pos >= _text.Length - 1 )
            {
                return _text.Length;
            }

            int type = GetCharacterCategory( _text[ _pos ] );
            int i = _pos;
            while( i < _text.Length )
            {
                int newType = GetCharacterCategory( _text[ i ] );
                if( newType == type )
                {
                    i++;
                    continue;
                }

                if( newType == 2 )
                {
                    // handle white space at the end of a token
                    type = -1;
                    i++;
                    continue;
                }

                break;
            }
            return i;
        }

        // if _pos is inside a token, select it, otherwise move to the start of the prev token
        // and also skip whitespace
        public static int PreviousTokenIndex( string _text, int _pos )
        {
            // Positions 0 and 1 return 0, and a position past the end is clamped to the length.
            if( _pos <= 1 )
            {
                return 0;
            }

            if( _pos > _text.Length )
            {
                _pos = _text.Length;
            }

            if( _pos == 0 )
            {
                return 0;
            }

            // Walks back from the char before _pos over the run of its category. If that run is
            // white space, the walk switches to the category of the first non-white-space char it
            // meets and keeps going, so trailing spaces are skipped together with the token before
            // them. For example, "foo  bar" from 5 returns 0, and from 8 returns 5.
            int tokenType = GetCharacterCategory( _text[ _pos - 1] );
            int i = _pos - 1;
            while ( i >= 0 )
            {
                int newType = GetCharacterCategory( _text[ i ] );
                if( tokenType == newType )
                {
                    i--;
                }
                else if( tokenType == 2 )
                {
                    // handle whitespace at the end of token
                    tokenType = newType;
                    i--;
                    continue;
                }
                else
                {
                    // Stepping forward one puts the result on the first char of the run.
                    i++;
                    break;
                }
            }
            return Math.Max( i, 0 );
        }

        public static string MakeIndent( int _count, int _tabLen )
        {
            // Builds _count columns as whole tabs followed by spaces for the remainder. For
            // example, 10 with tab length 4 gives two tabs and two spaces; a tab length of 0 or
            // less gives spaces only.
            string str = (_tabLen > 0)
                ? new StringBuilder().Append('\t', _count / _tabLen).Append(' ', _count - (_tabLen * (_count / _tabLen))).ToString()
                : new string(' ', _count);

            return str;
        }

        public static int GetPreviousTextElement( string _str, int _charIndex )
        {
            // Returns the start of the text element before _charIndex. An index past the last
            // element's start returns that start, and an index at or before the first element
            // returns 0. For example, with elements starting at 0, 1 and 3, index 3 gives 1 and
            // index 5 gives 3.
            int result = 0;
            int[] charIndexes = StringInfo.ParseCombiningCharacters( _str );
            if( charIndexes.Length != 0 && _charIndex > charIndexes[ charIndexes.Length-1 ] )
            {
                return charIndexes[ charIndexes.Length - 1 ];
            }

            for( int i = 0; i < charIndexes.Length; i++ )
            {
                if( charIndexes[ i ] >= _charIndex )
                {
                    if( i > 0 )
                    {
                        result = charIndexes[ i - 1 ];
                        break;
                    }
                }
            }
            return result;
        }

        public static string GetWordAtPosition( string _str, int _charIndex, bool _cursorAtEndOfWord, ref int _startPos, ref int _endPos )
        {
            // Finds the first text element that starts at or after _charIndex. From there the word
            // extends left over letters, digits, '_' and '#', but right only over letters, digits
            // and '_', so a leading '#' joins the word while a trailing one ends it.
            int[] charIndexes = StringInfo.ParseCombiningCharacters( _str );

            int charsIndex = 0;
            for( charsIndex = 0; charsIndex < charIndexes.Length; charsIndex++ )
            {
                if( charIndexes[ charsIndex ] >= _charIndex )
                {
                    break;
                }
            }

            // don't give partially matching words on autocomplete lookup
            if( !_cursorAtEndOfWord && charsIndex == charIndexes.Length )
            {
                _startPos = -1;
                _endPos = -1;
                return null;
            }

            int start = charsIndex;
            while( start > 0 &&
                   ( char.IsLetterOrDigit( _str, charIndexes[ start - 1 ] ) ||
                     _str[charIndexes[ start - 1 ]] == '_' ||
                     _str[charIndexes[ start - 1 ]] == '#' ) )
            {
                start--;
            }        
            
            int end = charsIndex;
            while( end < charIndexes.Length && 
                   ( char.IsLetterOrDigit( _str, charIndexes[ end ] ) || 
                     _str[charIndexes[ end ]] == '_' ) )
            {
                end++;
            }            

            if( end > start )
            {
                int startCharPos = charIndexes[ start ];
                // An end past the last element maps to the string length.
                int endCharPos = end < charIndexes.Length ? charIndexes[ end ] : _str.Length;

                string word = _str.Substring( startCharPos, endCharPos - startCharPos );
                // A word must begin with a letter, '_' or '#', which rejects runs that start with
                // a digit. On this failure path the ref positions keep their previous values.
                if( char.IsLetter(word, 0) || word[0] == '_' || word[0] == '#' )
                {
                    _startPos = startCharPos;
                    _endPos = endCharPos;
                    return word;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 1 for word chars, 2 for white space and 0 for anything else. The token walks
        /// compare these values and treat 2 specially.
        /// </summary>
        private static int GetCharacterCategory( char ch )
        {
            if( Char.IsLetterOrDigit( ch ) || ch == '_' )
            {
                return 1;
            }
            else if( Char.IsWhiteSpace( ch ) )
            {
                return 2;
            }
            else
            {
                return 0;
            }
        }

        private static int GetCharacterCategory(string _str, int _index)
        {
            UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory( _str, _index );
            // The string-index overloads of Char test the whole code point at _index, including a
            // surrogate pair.
            if( Char.IsLetterOrDigit( _str, _index ) || _str[ _index ] == '_' )
            {
                return 1;
            }
            else if( Char.IsWhiteSpace( _str, _index ) )
            {
                return 2;
            }
            else
            {
                return 0;
            }
        }

        public static string GetTokenAtPosition( string _str, int _charIndex, ref int _startPos, ref int _endPos )
        {
            if( _str == null )
            {
                return null;
            }
            if( _str.Length == 0 )
            {
                return null;
            }

            // Null or empty text returns null before the ref positions are touched. An index past
            // the end is clamped to the last char.
            if( _charIndex >= _str.Length )
            {
                _charIndex = _str.Length - 1;
            }

            int[] charIndexes = StringInfo.ParseCombiningCharacters( _str );

            int charsIndex = 0;
            // The search never goes past the last element, so an index beyond every element start
            // lands on the last one.
            for( charsIndex = 0; charsIndex < charIndexes.Length-1; charsIndex++ )
            {
                if( charIndexes[ charsIndex ] >= _charIndex )
                {
                    break;
                }
            }

            // The token is the run of elements around that element that share its category, so
            // runs of white space and punctuation count as tokens too.
            int startClass = GetCharacterCategory( _str, charIndexes[ charsIndex ] );

            int start = charsIndex;
            while( start > 0 &&
                   GetCharacterCategory( _str, charIndexes[ start - 1 ] ) == startClass )
            {
                start--;
            }

            int end = charsIndex;
            while( end + 1 < charIndexes.Length &&
                   GetCharacterCategory( _str, charIndexes[ end + 1 ] ) == startClass)
            {
                end++;
            }

            if( end >= start )
            {
                int startCharPos = charIndexes[ start ];
                int endCharPos = end < charIndexes.Length ? charIndexes[ end ] : _str.Length;

                // _endPos is the start of the run's last element (inclusive), and the Substring
                // length adds 1 to include it. For example, "ab cd" at index 1 gives "ab" with
                // positions 0 and 1.
                string word = _str.Substring( startCharPos, endCharPos - startCharPos + 1 );
                _startPos = startCharPos;
                _endPos = endCharPos;
                return word;
            }

            return null;
        }

        public static T Clamp<T>( T val, T min, T max ) where T: IComparable<T>
        {
            // A value equal to either bound is returned unchanged.
            if( val.CompareTo( min ) < 0 )
            {
                return min;
            }
            if( val.CompareTo( max ) > 0 )
            {
                return max;
            }
            return val;
        }
    }
}
