// Stand-in for the maker's ZennoRix.Tools library: only the members that ZennoRix.THC calls.
using System.Net;

namespace ZennoRix.Tools
{
    /// <summary>
    /// Little-endian conversions between numbers and packet bytes.
    /// </summary>
    public static class Convertor
    {
        public static void UInt32ToArray(uint a_value, byte[] a_data, int a_index)
        {
            for (int i = 0; i < 4; i++)
                a_data[a_index + i] = (byte)(a_value >> (8 * i));
        }

        public static void UInt16ToArray(ushort a_value, byte[] a_data, int a_index)
        {
            a_data[a_index] = (byte)a_value;
            a_data[a_index + 1] = (byte)(a_value >> 8);
        }

        public static uint ToUInt32(byte[] a_data, int a_index)
        {
            return (uint)(a_data[a_index] | (a_data[a_index + 1] << 8) | (a_data[a_index + 2] << 16) | (a_data[a_index + 3] << 24));
        }

        /// <summary>
        /// A dotted address to the uint that new IPAddress((long)value) turns back into the same
        /// address: the first part lands in the low byte, so 192.168.10.12 gives 0x0C0AA8C0.
        /// </summary>
        public static uint StringToUIntIp(string a_ip)
        {
            return ToUInt32(IPAddress.Parse(a_ip).GetAddressBytes(), 0);
        }
    }

    /// <summary>
    /// A firmware version word: the high half is the major number, the low half the minor one.
    /// </summary>
    public class FlashVer
    {
        public string VerStr;

        public FlashVer(uint a_version)
        {
            VerStr = (a_version >> 16) + "." + (a_version & 0xFFFF);
        }
    }
}
