/*
 * Builds status and calibration replies by hand and checks how THCData and THCCalibrationData
 * parse them, along with the voltage conversions. Status packets carry a time word at 4 and a word
 * at 8 with the raw reading in its low 12 bits and flags in bits 12 to 18. They also carry a 16.16
 * voltage at 12 and, from 20 bytes on, a currents word. Calibration replies carry a 16-bit count
 * at 8, flags at 10 and entries from 12. None of these tests touch the network.
 */
using System.Linq;
using Xunit;
using ZennoRix.THC;
using ZennoRix.Tools;

// The network tests share UDP port 32453 and the process's working directory holds the logs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoRix.THC.Tests
{
    public class PacketTests
    {
        static byte[] Status(int length, uint word, uint voltage, uint currents)
        {
            byte[] p = new byte[length];
            Convertor.UInt32ToArray(THCConstants.cTHCSignature, p, 0);
            Convertor.UInt32ToArray(1234, p, 4);
            Convertor.UInt32ToArray(word, p, 8);
            Convertor.UInt32ToArray(voltage, p, 12);
            // Shorter packets leave out the currents word entirely.
            if (length >= 20)
                Convertor.UInt32ToArray(currents, p, 16);
            return p;
        }

        static byte[] Calibration(ushort count, ushort flags, params uint[] words)
        {
            byte[] p = new byte[12 + words.Length * 4];
            Convertor.UInt32ToArray(THCConstants.cTHCSignature, p, 0);
            Convertor.UInt32ToArray(THCConstants.cCalibrationDataMarker, p, 4);
            Convertor.UInt16ToArray(count, p, 8);
            Convertor.UInt16ToArray(flags, p, 10);
            for (int i = 0; i < words.Length; i++)
                Convertor.UInt32ToArray(words[i], p, 12 + i * 4);
            return p;
        }

        [Fact]
        public void Status_packet_gives_time_raw_voltage_and_currents()
        {
            // 0xFFF80ABC has 0xABC in its low 12 bits and zeros in bits 12 to 18, so every flag
            // stays false though higher bits are set. 0x00788000 is 120 plus 0x8000/65536, which
            // gives 120.5.
            THCData data = new THCData(Status(24, 0xFFF80ABC, 0x00788000, 0x05064032));

            Assert.Equal(1234u, data.Time);
            Assert.Equal(0xABCu, data.raw);
            Assert.Equal(120.5, data.Voltage);
            Assert.Equal(50u, data.CurrentMinRAW);
            Assert.Equal(100u, data.CurrentMaxRAW);
            Assert.Equal(5u, data.Current);
            Assert.False(data.MovementEnabled || data.RegulationEnabled || data.TorchOn || data.ArcOK || data.MoveUP || data.MoveDOWN || data.PierceOver);
        }

        [Fact]
        public void Each_status_bit_sets_its_own_flag_and_a_20_byte_packet_holds_the_currents()
        {
            // Each pass sets one bit, and only the flag at the same place in the list may turn
            // true.
            for (int bit = 12; bit <= 18; bit++)
            {
                THCData data = new THCData(Status(20, 1u << bit, 0, 0x05064032));
                bool[] flags = { data.MovementEnabled, data.RegulationEnabled, data.TorchOn, data.ArcOK, data.MoveUP, data.MoveDOWN, data.PierceOver };
                Assert.Equal(new[] { 12, 13, 14, 15, 16, 17, 18 }.Select(b => b == bit), flags);
                Assert.Equal(0u, data.raw);
                Assert.Equal(new uint[] { 50, 100, 5 }, new[] { data.CurrentMinRAW, data.CurrentMaxRAW, data.Current });
            }

            // A 16-byte packet has no currents, so all three read 0.
            THCData shorter = new THCData(Status(16, 0, 0, 0));
            Assert.Equal(0u, shorter.Current + shorter.CurrentMinRAW + shorter.CurrentMaxRAW);
        }

        [Fact]
        public void Calibration_reply_reads_extended_and_old_entries()
        {
            // Flag 1 means pairs of a raw value and a 16.16 voltage: 0x008B4000 is 139 plus
            // 0x4000/65536, which gives 139.25.
            THCCalibrationData extended = new THCCalibrationData(Calibration(2, 1, 1200, 0x00768000, 1400, 0x008B4000));
            Assert.Equal(2u, extended.count);
            Assert.Equal(new uint[] { 1200, 1400 }, extended.rawpoints);
            Assert.Equal(new[] { 118.5, 139.25 }, extended.results);

            // Old entries are one word each: raw in the low half and a 12.4 voltage in the high
            // half, so 0x0768 = 1896, and 1896 / 16 = 118.5.
            THCCalibrationData old = new THCCalibrationData(Calibration(2, 0, 0x07680400, 0x08B40500));
            Assert.Equal(new uint[] { 0x400, 0x500 }, old.rawpoints);
            Assert.Equal(new[] { 118.5, 139.25 }, old.results);
        }

        [Fact]
        public void Calibration_reply_that_is_short_or_claims_too_many_entries_is_empty()
        {
            // 11 bytes is short of the 12-byte head, so nothing is read and the arrays stay null.
            THCCalibrationData small = new THCCalibrationData(new byte[11]);
            Assert.Equal(0u, small.count);
            Assert.Null(small.rawpoints);

            // The count claims three entries where only two fit, so the whole reply is rejected
            // rather than read in part.
            THCCalibrationData overlong = new THCCalibrationData(Calibration(3, 1, 1200, 0x00768000, 1400, 0x008B4000));
            Assert.Equal(0u, overlong.count);
            Assert.Null(overlong.results);
        }

        [Fact]
        public void Calibration_table_packet_reads_back()
        {
            THCCalTable table = new THCCalTable();
            table.AddData(1200, 118.5);
            table.AddData(1400, 139.25);
            byte[] body = table.GetPacketData();
            byte[] packet = Calibration(0, 0).Take(8).Concat(body).ToArray();

            THCCalibrationData data = new THCCalibrationData(packet);

            // The body is a 4-byte head followed by 8 bytes per entry, so two entries make 20
            // bytes.
            Assert.Equal(4 + 2 * 8, body.Length);
            Assert.Equal(2u, data.count);
            Assert.Equal(118.5, data.results[System.Array.IndexOf(data.rawpoints, 1200u)]);
            Assert.Equal(139.25, data.results[System.Array.IndexOf(data.rawpoints, 1400u)]);
        }

        [Fact]
        public void Voltage_conversions_use_16_16_and_old_12_4_and_truncate()
        {
            Assert.Equal(1.5, THCData.ConvertInternalToDouble(0x00018000));
            Assert.Equal(1.5, THCData.ConvertInternalOldToDouble(24));
            // 1.99999 × 65536 = 131071.34, which truncates to 131071 rather than rounding to
            // 131072.
            Assert.Equal(131071u, THCData.ConvertDoubleToInternal(1.99999));
        }
    }
}
