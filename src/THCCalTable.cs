/*
 * Collects pairs of raw reading and voltage, stores the voltage in internal units, and packs all
 * pairs into a byte array with a four-byte header for sending.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using ZennoRix.Devices;
using ZennoRix.Tools;
namespace ZennoRix.THC
{
    public class THCCalTable
    {
        private Dictionary<uint, uint> caltable;
        public THCCalTable()
        {
            Flush();
        }
        public void AddData(int a_raw_data, double a_voltage)
        {
            // A raw value already present makes Dictionary.Add throw, and a negative raw value
            // wraps to a large unsigned key.
            caltable.Add((uint)a_raw_data, (uint)THCData.ConvertDoubleToInternal(a_voltage));
        }
        public void Flush()
        {
            caltable = new Dictionary<uint, uint>();
        }
        public byte[] GetPacketData()
        {
            // Four header bytes plus eight per pair, so three pairs give 28 bytes.
            byte[] data = new byte[caltable.Count * 8 + 4];
            int index = 4;
            foreach (uint key in caltable.Keys)
            {
                uint val = caltable[key];
                Convertor.UInt32ToArray(key, data, index);
                Convertor.UInt32ToArray(val, data, index + 4);
                index += 2 * 4;
            }
            // Header: entry count cast to 16 bits, then the extended flag, which tells the reader
            // to expect 8-byte entries.
            Convertor.UInt16ToArray((ushort)caltable.Count, data, 0);
            Convertor.UInt16ToArray((ushort)THCConstants.cFlagCalExtended, data, 2);
            return data;
        }
    }
}
