/*
 * Holds a two-part major.minor version, parses it from text, and compares it with other versions
 * or with version strings. Parse returns null for blank or dotless input, and such nulls flow
 * through the operators. Equality treats two nulls as equal, while < and > return false when
 * either side is null. The ISerialise members map onto Parse and ToString.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace SolbeTec.Resources
{
    [DataContract]
    public class SerialiseVersion : ISerialise
    {
        public int  major { get; private set;        }
        public int  minor { get; private set;        }
        public  SerialiseVersion(int _major, int _minor)
        {
            major               = _major;
            minor               = _minor;
        }

        /// <summary>
        /// Only the first two dot-separated parts are used: "2.3.7" gives 2.3. Non-numeric or empty
        /// parts, such as "2.", make Int32.Parse throw a FormatException.
        /// </summary>
        public static SerialiseVersion Parse(string _version)
        {
            if(string.IsNullOrWhiteSpace(_version))
            {
                return null;
            }

            if(false == _version.Contains("."))
            {
                return null;
            }
            string[] saVer      = _version.Split('.');
            if (2 > saVer.Length)
            {
                return null;
            }
            int major           = Int32.Parse(saVer[0]);
            int minor           = Int32.Parse(saVer[1]);
            return new SerialiseVersion( major, minor);
        }

        public string Serialise()
        {
            // We're not a simple class, this shouldn't have been used
            return this.ToString();
        }
        public object Deserialise(string _object)
        {
            return SerialiseVersion.Parse(_object);
        }
        /// <summary>
        /// The version is overwritten in place only when the text parses; otherwise it stays
        /// unchanged and false is returned.
        /// </summary>
        public bool Populate(string _object)
        {
            SerialiseVersion semVer             = SerialiseVersion.Parse(_object);
            if(null != semVer)
            {
                this.major                      = semVer.major;
                this.minor                      = semVer.minor;
                return true;
            }

            return false;
        }
        public string Upgrade(string _object)
        {
            return _object;
        }
        public bool Verify(string _object)
        {
            // Compares the text exactly against "major.minor", so "1.02" fails against version
            // 1.2.
            return (_object == this.Serialise());
        }
        public override bool Equals(object _rhs)
        {
            if (!(_rhs is SerialiseVersion))
            {
                return false;
            }
            return this == (_rhs as SerialiseVersion );
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public static bool operator ==(SerialiseVersion _a, SerialiseVersion _b)
        {
            if (object.ReferenceEquals(null, _a) )
            {
                return object.ReferenceEquals(null, _b);
            }
            if(object.ReferenceEquals(null, _b))
            {
                return false;
            }
            return _a.major == _b.major && _a.minor == _b.minor;
        }
        /// <summary>
        /// Compares text, not numbers: version 1.2 equals "1.2" but not "1.02".
        /// </summary>
        public static bool operator ==(SerialiseVersion _a, string _b)
        {
            if (object.ReferenceEquals(null, _a))
            {
                return null == _b;
            }
            if (null == _b)
            {
                return false;
            }
            return _a.ToString().Equals(_b, StringComparison.InvariantCulture);
        }
        public static bool operator !=(SerialiseVersion _a, string _b)
        {
            return !(_a == _b);
        }
        public static bool operator !=(SerialiseVersion _a, SerialiseVersion _b)
        {
            return !(_a == _b);
        }
        /// <summary>
        /// The string is parsed first; unparsable text becomes null, which makes the comparison
        /// false.
        /// </summary>
        public static bool operator >(SerialiseVersion _a, string _b)
        {
            SerialiseVersion ver = Parse(_b);
            return _a > ver;
        }
        public static bool operator <(SerialiseVersion _a, string _b)
        {
            SerialiseVersion ver = Parse(_b);
            return _a < ver;
        }
        /// <summary>
        /// Major is compared first, then minor, numerically: 2.0 &gt; 1.9 and 1.10 &gt; 1.9. Equal
        /// versions return false.
        /// </summary>
        public static bool operator >(SerialiseVersion _a, SerialiseVersion _b)
        {
            if(object.ReferenceEquals(null, _a))
            {
                return false;
            }
            else if(object.ReferenceEquals(null, _b))
            {
                return false;
            }

            if (_a.major > _b.major)
            {
                return true;
            }
            else if (_a.major < _b.major)
            {
                return false;
            }
            else if (_a.minor > _b.minor)
            {
                return true;
            }

            return false;
        }
        public static bool operator <(SerialiseVersion _a, SerialiseVersion _b)
        {
            if (object.ReferenceEquals(null, _a))
            {
                return false;
            }
            else if (object.ReferenceEquals(null, _b))
            {
                return false;
            }
            if (_a.major < _b.major)
            {
                return true;
            }
            else if (_a.major > _b.major)
            {
                return false;
            }
            else if (_a.minor < _b.minor)
            {
                return true;
            }

            return false;
        }

        public override string ToString()
        {
            // Produces the "major.minor" text that the string comparisons and Verify match
            // against.
            return string.Format("{0}.{1}", major, minor);
        }
    }
}
