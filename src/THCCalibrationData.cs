/*
 * Parses a calibration packet into parallel arrays of raw points and voltages. The entry count
 * sits at byte 8, flags at byte 10, and entries start at byte 12. When the extended flag is set,
 * each entry is two 32-bit values; otherwise it is two 16-bit values on the old voltage scale. A
 * null or short packet leaves count 0 and both arrays null.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;
using ZennoRix.Devices;
using ZennoRix.Tools;
namespace ZennoRix.THC
{
    public class THCCalibrationData
    {
        public uint count;
        public uint[] rawpoints;
        public double[] results;
        public THCCalibrationData(byte[] packet)
        {
            int off = 12;
            int i;
            int entry_size;
            ushort flags;
            count = 0;
            rawpoints = null;
            results = null;
            if (packet == null || packet.Length < off)
                return;
            flags = packsock_get_ushort(packet, 10);
            count = packsock_get_ushort(packet, 8);
            entry_size = ((flags & THCConstants.cFlagCalExtended) != 0) ? 8 : 4;
            // Reject a count the payload cannot hold: a 40-byte extended packet fits (40-12)/8 = 3
            // entries, so a count of 4 resets count to 0 and leaves the arrays null.
            if (count > (packet.Length - off) / entry_size)
            {
                count = 0;
                return;
            }
            rawpoints = new uint[count];
            results = new double[count];
            for (i = 0; i < count; i++)
            {
                // read data in (RP,RV)(RP,RV)
                rawpoints[i] = packsock_get_ushort(packet, off + i * 4);
                results[i] = THCData.ConvertInternalOldToDouble(packsock_get_ushort(packet, off + i * 4 + 2));
                // In extended mode the 16-bit reads above are replaced by 32-bit reads at an
                // 8-byte stride.
                if ((flags & THCConstants.cFlagCalExtended) != 0)
                {
                    rawpoints[i] = packsock_get_uint(packet, off + i * 8);
                    results[i] = THCData.ConvertInternalToDouble(packsock_get_uint(packet, off + i * 8 + 4));
                }
            }
        }
        private uint packsock_get_uint(byte[] buf, int idx)
        {
            // Little-endian: bytes 01 02 00 00 give 0x0201 = 513.
            return (uint)(buf[idx] + (buf[idx + 1] << 8) + (buf[idx + 2] << 16) + (buf[idx + 3] << 24));
        }
        private ushort packsock_get_ushort(byte[] buf, int idx)
        {
            return (ushort)(buf[idx] + (buf[idx + 1] << 8));
        }
    }
}
