// Stand-in for the THC board, a device that isn't here. It listens on UDP 32453 on all addresses,
// takes the packets that ZennoRix.THC writes, keeps them and prints a line for each, and answers
// in the layouts that THCControl parses. Every value it reports comes from what it was sent, but
// its serial, firmware word and currents. Run it as a program, or start and stop it from a test.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZennoRix.THC;
using ZennoRix.Tools;

namespace ZennoRix.THC.Board
{
    public class ThcBoard
    {
        public const uint Serial = 0x00A1B2C3;
        public const uint Firmware = 0x00020011;
        public const uint CurrentWord = 0x05064032;

        /// <summary> Every packet taken, in order of arrival. Lock it to read. </summary>
        public readonly List<byte[]> Received = new List<byte[]>();

        private UdpClient socket;
        private Thread reader;
        private Timer stream;
        private IPEndPoint subscriber;
        private double voltage;
        private bool torch;
        private readonly Dictionary<uint, double>[] tables = new Dictionary<uint, double>[4];
        private readonly DateTime started = DateTime.Now;

        public static void Main()
        {
            new ThcBoard().Start();
            Console.WriteLine("THC board stand-in listening on UDP " + THCConstants.cADCPort);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            for (int i = 0; i < tables.Length; i++)
                tables[i] = new Dictionary<uint, double>();
            socket = new UdpClient(new IPEndPoint(IPAddress.Any, THCConstants.cADCPort));
            stream = new Timer(SendStatus, null, Timeout.Infinite, Timeout.Infinite);
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        public void Stop()
        {
            stream.Dispose();
            socket.Close();
            reader.Join();
        }

        /// <summary> The last packet taken with this command, or null. </summary>
        public byte[] Last(Commands a_command)
        {
            lock (Received)
                return Received.FindLast(p => p[4] == (byte)a_command);
        }

        private void Read()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] packet;
                try
                {
                    packet = socket.Receive(ref from);
                }
                catch (Exception)
                {
                    return;
                }
                if (packet.Length < 8 || Convertor.ToUInt32(packet, 0) != THCConstants.cTHCSignature || Sum(packet) != 0)
                    continue;
                lock (Received)
                    Received.Add(packet);
                lock (tables)
                    Take(packet, from);
            }
        }

        private void Take(byte[] p, IPEndPoint from)
        {
            Commands command = (Commands)p[4];
            string fields = "";
            switch (command)
            {
                case Commands.CMD_DISCOVER:
                    byte[] ident = new byte[THCConstants.cIdentPackSize];
                    Convertor.UInt32ToArray(THCConstants.cTHCSignature, ident, 0);
                    Convertor.UInt32ToArray(Firmware, ident, 4);
                    Convertor.UInt32ToArray(Serial, ident, 8);
                    socket.Send(ident, ident.Length, from);
                    fields = "ident sent";
                    break;
                case Commands.CMD_SUBSCRIBE:
                    uint addr = Convertor.ToUInt32(p, 8);
                    uint port = Convertor.ToUInt32(p, 12);
                    subscriber = new IPEndPoint(addr != 0 ? new IPAddress(addr) : from.Address, port != 0 ? (int)port : from.Port);
                    stream.Change(0, THCConstants.cTHCMeasureTimeMS);
                    fields = "to " + subscriber;
                    break;
                case Commands.CMD_UNSUBSCRIBE:
                    stream.Change(Timeout.Infinite, Timeout.Infinite);
                    fields = "stream stopped";
                    break;
                case Commands.CMD_SET_VOLTAGE:
                    voltage = THCData.ConvertInternalToDouble(Convertor.ToUInt32(p, 8));
                    fields = "set " + voltage + " V, max " + THCData.ConvertInternalToDouble(Convertor.ToUInt32(p, 12))
                        + " V, hysteresis " + THCData.ConvertInternalToDouble(Convertor.ToUInt32(p, 16)) + " V, table " + p[7];
                    break;
                case Commands.CMD_CONTROL:
                    torch = (p[7] & 1) != 0;
                    fields = "torch " + torch + ", arc OK used " + ((p[7] & 2) != 0) + ", regulation delay " + UInt16(p, 8)
                        + " ms, arc fail " + UInt16(p, 10) + " ms, pierce delay " + UInt16(p, 12) + " ms";
                    break;
                case Commands.CMD_CALIBRATION:
                    int table = (p[7] >> 1) & 3;
                    if ((p[7] & 1) != 0)
                    {
                        fields = "flush table " + table;
                        break;
                    }
                    double value = THCData.ConvertInternalToDouble(Convertor.ToUInt32(p, 8));
                    uint raw = Raw();
                    tables[table][raw] = value;
                    fields = "table " + table + ": raw " + raw + " = " + value + " V";
                    break;
                case Commands.CMD_CALIBRATION_GET:
                    Dictionary<uint, double> entries = tables[p[7] & 3];
                    THCCalTable caltable = new THCCalTable();
                    foreach (KeyValuePair<uint, double> entry in entries)
                        caltable.AddData((int)entry.Key, entry.Value);
                    byte[] body = caltable.GetPacketData();
                    byte[] reply = new byte[8 + body.Length + 1];
                    Convertor.UInt32ToArray(THCConstants.cTHCSignature, reply, 0);
                    Convertor.UInt32ToArray(THCConstants.cCalibrationDataMarker, reply, 4);
                    body.CopyTo(reply, 8);
                    reply[reply.Length - 1] = (byte)(0x100 - Sum(reply));
                    socket.Send(reply, reply.Length, from);
                    fields = "table " + (p[7] & 3) + ", " + entries.Count + " entries";
                    break;
                case Commands.CMD_CHANGE_IP:
                    fields = "words " + Convertor.ToUInt32(p, 8).ToString("X8") + " " + Convertor.ToUInt32(p, 12).ToString("X8")
                        + " " + Convertor.ToUInt32(p, 16).ToString("X8") + " " + Convertor.ToUInt32(p, 20).ToString("X8");
                    break;
                case Commands.CMD_BOOTLOADER:
                    fields = "serial " + Convertor.ToUInt32(p, 8).ToString("X8");
                    break;
            }
            Console.WriteLine(command + " from " + from + " " + fields);
        }

        /// <summary> The raw reading of the voltage the board reports. </summary>
        private uint Raw()
        {
            return (uint)(voltage * 10) & 4095;
        }

        private void SendStatus(object state)
        {
            byte[] status = new byte[24];
            lock (tables)
            {
                Convertor.UInt32ToArray(THCConstants.cTHCSignature, status, 0);
                Convertor.UInt32ToArray((uint)(DateTime.Now - started).TotalMilliseconds, status, 4);
                Convertor.UInt32ToArray(Raw() | (torch ? (1u << 14) | (1u << 15) : 0), status, 8);
                Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(voltage), status, 12);
                Convertor.UInt32ToArray(CurrentWord, status, 16);
                status[20] = (byte)(0x100 - Sum(status));
                try
                {
                    socket.Send(status, status.Length, subscriber);
                }
                catch (Exception)
                {
                }
            }
        }

        private static ushort UInt16(byte[] p, int index)
        {
            return (ushort)(p[index] | (p[index + 1] << 8));
        }

        private static byte Sum(byte[] p)
        {
            byte sum = 0;
            foreach (byte b in p)
                sum += b;
            return sum;
        }
    }
}
