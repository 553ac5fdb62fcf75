// Stand-in for the maker's ZennoRix.Devices library: only the members that ZennoRix.THC calls.
// The maker's general search over its other device families is not rebuilt: DiscoveryUDP.Search
// finds none, and THC boards are found by THCControl's own broadcast.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace ZennoRix.Devices
{
    public enum DevFamily
    {
        THC
    }

    /// <summary>
    /// A board known by its description text; two descriptors with the same text are the same board.
    /// </summary>
    public class DevDescr
    {
        private string description;

        public DevDescr(string a_description)
        {
            description = a_description;
        }

        /// <summary>
        /// The serial written in hex between the last parentheses of the description, or 0.
        /// </summary>
        public uint Serial
        {
            get
            {
                int open = description.LastIndexOf('(');
                int close = description.LastIndexOf(')');
                uint serial;
                if (open < 0 || close < open || !uint.TryParse(description.Substring(open + 1, close - open - 1), NumberStyles.HexNumber, null, out serial))
                    return 0;
                return serial;
            }
        }

        public override bool Equals(object obj)
        {
            DevDescr other = obj as DevDescr;
            return other != null && other.description == description;
        }

        public override int GetHashCode()
        {
            return description.GetHashCode();
        }

        public override string ToString()
        {
            return description;
        }
    }

    /// <summary>
    /// A board reached over IP, ordered by its description.
    /// </summary>
    public class IPDevDescr : DevDescr, IComparable
    {
        public IPAddress Address;
        public bool BLMode;

        public IPDevDescr(string a_description, IPAddress a_address, object a_reserved1, object a_reserved2, object a_reserved3, bool a_address_from_sender)
            : base(a_description)
        {
            Address = a_address;
        }

        public int CompareTo(object obj)
        {
            return string.CompareOrdinal(ToString(), obj.ToString());
        }
    }

    public static class DiscoveryUDP
    {
        public static List<DevDescr> Search(DevFamily a_family)
        {
            return new List<DevDescr>();
        }
    }
}
