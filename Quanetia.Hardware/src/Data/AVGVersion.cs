using System;

namespace Quanetia.Hardware.Data
{
    #region AVG Version
    /// <summary>
    /// Four-byte version major.minor.build.bug, ordered field by field from major down.
    /// </summary>
    public class AVGVersion : IComparable
    {
        #region interface
        public AVGVersion()
        {
            this.Clear();
        }

        public AVGVersion(string ver)
        {
            // A null string must have a value
            if (ver == null)
            {
                this.Clear();
                return;
            }

            // An empty string must not result in an exception
            if (ver.Length == 0)
            {
                this.Clear();
                return;
            }

            // Check for version format as major.minor.build.bug
            if (ver.Contains("."))
            {
                string[] toks = ver.Split(new char[] { '.' });
                if (toks.Length == 4)
                {
                    this.major = Convert.ToByte(toks[0]);
                    this.minor = Convert.ToByte(toks[1]);
                    this.build = Convert.ToByte(toks[2]);
                    this.bug = Convert.ToByte(toks[3]);
                    return;
                }
                else
                {
                    this.Clear();
                    return;
                }
            }
            else if (ver.Length == 8)
            {
                major = Byte.Parse(ver.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                minor = Byte.Parse(ver.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                build = Byte.Parse(ver.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                bug = Byte.Parse(ver.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                return;
            }

            // Invalid format so clear the version
            this.Clear();
        }

        /// <summary>
        /// Unpacks big-endian, so 0x01020304 gives 1.2.3.4.
        /// </summary>
        public AVGVersion(UInt32 ver)
        {
            this.major = (byte)((ver >> 24) & 0xFF);
            this.minor = (byte)((ver >> 16) & 0xFF);
            this.build = (byte)((ver >> 8) & 0xFF);
            this.bug = (byte)((ver >> 0) & 0xFF);
        }

        public void Clear()
        {
            this.major = 0;
            this.minor = 0;
            this.build = 0;
            this.bug = 0;
        }

        public override string ToString()
        {
            String ret = "";

            ret += this.major.ToString();
            ret += ".";
            ret += this.minor.ToString();
            ret += ".";
            ret += this.build.ToString();
            ret += ".";
            ret += this.bug.ToString();

            return ret;
        }

        /// <summary>
        /// Any non-AVGVersion, null included, throws rather than comparing as unequal.
        /// </summary>
        public Int32 CompareTo(Object obj)
        {
            if (obj is AVGVersion)
            {
                AVGVersion version = (AVGVersion)obj;

                if (version.Major > this.major)
                {
                    return -1;
                }
                if (version.Major < this.major)
                {
                    return 1;
                }
                if (version.Minor > this.minor)
                {
                    return -1;
                }
                if (version.Minor < this.minor)
                {
                    return 1;
                }
                if (version.Build > this.build)
                {
                    return -1;
                }
                if (version.Build < this.build)
                {
                    return 1;
                }
                if (version.Bug > this.bug)
                {
                    return -1;
                }
                if (version.Bug < this.bug)
                {
                    return 1;
                }
                return 0;
            }

            throw new ArgumentException("Object is not an AVGVersion");
        }

        /// <summary>
        /// Equal versions produce the same text, so hashing the string keeps this consistent with
        /// Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
        public override bool Equals(object obj)
        {
            // The type test comes first, so a string or null gives false here instead of the
            // ArgumentException that CompareTo would throw.
            if ((obj is AVGVersion) && (CompareTo(obj) == 0))
            {
                return true;
            }

            return false;
        }

        #endregion
        #region overrides
        /// <summary>
        /// Null equals only null, so ordinary null checks work.
        /// </summary>
        public static Boolean operator ==(AVGVersion v1, AVGVersion v2)
        {
            if (ReferenceEquals(v1, null))
            {
                return ReferenceEquals(v2, null);
            }
            // v1 is non-null here, and a null v2 fails the type test in Equals, giving false.
            return v1.Equals(v2);
        }

        public static Boolean operator !=(AVGVersion v1, AVGVersion v2)
        {
            return !(v1 == v2);
        }

        public static Boolean operator >=(AVGVersion v1, AVGVersion v2)
        {
            // Unlike == and !=, the ordering operators accept no null: a null v1 throws
            // NullReferenceException and a null v2 reaches the ArgumentException in CompareTo.
            if (v1.CompareTo(v2) >= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static Boolean operator <=(AVGVersion v1, AVGVersion v2)
        {
            if (v1.CompareTo(v2) <= 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static Boolean operator >(AVGVersion v1, AVGVersion v2)
        {
            if (v1.CompareTo(v2) > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static Boolean operator <(AVGVersion v1, AVGVersion v2)
        {
            if (v1.CompareTo(v2) < 0)
            {
                return true;
            }
            else
            {
                return false;
            }

        }
        #endregion
        #region properties
        public byte Major
        {
            get { return this.major; }
            set { this.major = value; }
        }

        public byte Minor
        {
            get { return this.minor; }
            set { this.minor = value; }
        }

        public byte Build
        {
            get { return this.build; }
            set { this.build = value; }
        }

        public byte Bug
        {
            get { return this.bug; }
            set { this.bug = value; }
        }
        #endregion
        #region variables
        /// <summary>
        /// All four default to 0 and are set only by the constructors, Clear and the property
        /// setters.
        /// </summary>
        private byte major;
        private byte minor;
        private byte build;
        private byte bug;
        #endregion
    }
    #endregion
   
}
