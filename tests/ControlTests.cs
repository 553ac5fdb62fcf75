/*
 * Runs THCControl's network jobs against a live ThcBoard. xUnit builds a new instance for each
 * test, so the constructor starts a fresh board on UDP 32453 and Dispose stops it, freeing the
 * port for the next test. Most tests send through THCControl and then check either what the
 * handlers caught or the packets the board kept in Received. The last two stop the board and bind
 * their own socket to the board's address to script replies and silence. WaitFor, LogHas and the
 * log paths come from LoggerTests.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.THC;
using ZennoRix.THC.Board;
using ZennoRix.Tools;
using static ZennoRix.THC.Tests.LoggerTests;

namespace ZennoRix.THC.Tests
{
    /// <summary>
    /// THCControl's network jobs against the board stand-in, in the private network namespace of
    /// tools/netns.sh, where the board answers from thc0's address.
    /// </summary>
    public class ControlTests : IDisposable
    {
        /// <summary>
        /// Must match thc0's address in the namespace; the board binds all addresses, so its
        /// replies come from here.
        /// </summary>
        static readonly IPAddress BoardAddress = IPAddress.Parse("192.0.2.1");
        readonly ThcBoard board = new ThcBoard();

        /// <summary>
        /// The assertion fails on any interface other than lo and thc*, so a plain run stops here
        /// before a broadcast leaves the machine.
        /// </summary>
        public ControlTests()
        {
            // Discovery and the broadcasts must not reach the machine's own network.
            Assert.True(Array.TrueForAll(NetworkInterface.GetAllNetworkInterfaces(), ni => ni.Name == "lo" || ni.Name.StartsWith("thc")),
                "run the network tests through tools/netns.sh");
            board.Start();
        }

        public void Dispose()
        {
            board.Stop();
        }

        /// <summary>
        /// Waits up to about 5 seconds for online and returns the same instance so calls can be
        /// chained.
        /// </summary>
        THCControl Connected(THCControl a_thc)
        {
            a_thc.Connect(BoardAddress);
            WaitFor(() => a_thc.online);
            return a_thc;
        }

        /// <summary>
        /// Reads the payload after the 8-byte head as little-endian words. Leftover bytes are
        /// dropped by the integer division, so 25 bytes give (25 - 8) / 4 = 4 words.
        /// </summary>
        static uint[] Words(byte[] a_packet)
        {
            uint[] words = new uint[(a_packet.Length - 8) / 4];
            for (int i = 0; i < words.Length; i++)
                words[i] = Convertor.ToUInt32(a_packet, 8 + i * 4);
            return words;
        }

        /// <summary>
        /// Received is cleared first so Last can only find a packet caused by this send. The lock
        /// matters because the board's reader thread adds to the list.
        /// </summary>
        uint[] Broadcast(Action a_send, Commands a_command)
        {
            lock (board.Received)
                board.Received.Clear();
            a_send();
            WaitFor(() => board.Last(a_command) != null);
            return Words(board.Last(a_command));
        }

        [Fact]
        public void DiscoverDevices_finds_the_board_at_the_senders_address()
        {
            IPDevDescr found = Assert.Single(THCControl.DiscoverDevices());

            Assert.Equal(BoardAddress, found.Address);
            Assert.Equal("Control Station 2.17 IP(00A1B2C3)", found.ToString());
        }

        [Fact]
        public void SearchDevice_returns_the_equal_board_and_Connect_by_descriptor_goes_through_it()
        {
            // A new descriptor with the same text counts as the same board, because DevDescr
            // compares descriptions.
            DevDescr wanted = new DevDescr(THCControl.DiscoverDevices()[0].ToString());
            THCControl thc = new THCControl(false, null);

            Assert.Equal(BoardAddress, THCControl.SearchDevice(wanted).Address);
            Assert.Null(THCControl.SearchDevice(new DevDescr("Control Station 2.17 IP(00000001)")));
            thc.Connect(wanted);
            WaitFor(() => thc.online);
            thc.Disconnect();
        }

        [Fact]
        public void Background_search_finds_the_board()
        {
            // THCBgndSearch keeps its target and result in static state, so the target is set
            // before start and found is read after stop.
            THCBgndSearch.set_dev_to_search(new DevDescr(THCControl.DiscoverDevices()[0].ToString()));
            THCBgndSearch.start();
            WaitFor(() => THCBgndSearch.found() != null);
            THCBgndSearch.stop();

            Assert.Equal(BoardAddress, THCBgndSearch.found().Address);
        }

        [Fact]
        public void Connect_gets_the_ident_and_status_with_the_voltage_and_torch_sent()
        {
            THCControl thc = new THCControl(false, null);
            IPDevDescr ident = null;
            THCData status = null;
            thc.OnIdentData += delegate(IPDevDescr a_device) { ident = a_device; };
            thc.OnReceive += delegate(THCData a_data) { status = a_data; };

            Connected(thc);
            thc.SendVoltagePacket(123.5, 200, 1.5, 5);
            thc.SendControlPacket(true, true, 500, 3000, 800);
            WaitFor(() => status != null && status.Voltage == 123.5 && status.TorchOn && status.ArcOK);
            thc.Disconnect();

            Assert.Equal(BoardAddress, ident.Address);
            Assert.Equal(1, board.Last(Commands.CMD_SET_VOLTAGE)[7]);
            byte[] control = board.Last(Commands.CMD_CONTROL);
            // Bit 0 carries torch on and bit 1 the arc OK flag, and both are true here.
            Assert.Equal(3, control[7]);
            // The first word packs the 500 ms delay into its low half and the 3000 ms delay into
            // its high half, 0x0BB801F4; the second word holds 800.
            Assert.Equal(new uint[] { 3000u << 16 | 500, 800 }, Words(control));
        }

        [Fact]
        public void Calibration_values_are_read_back_and_the_flush_reaches_the_board()
        {
            THCControl thc = Connected(new THCControl(false, null));
            THCCalibrationData table = null;
            thc.OnCalibrationData += delegate(THCCalibrationData a_data) { table = a_data; };

            thc.SendVoltagePacket(120, 200, 1.5, 2);
            thc.SendCalibrationPacket(118.5, 2);
            thc.SendVoltagePacket(140, 200, 1.5, 2);
            thc.SendCalibrationPacket(139.25, 2);
            thc.SendCalibrationGetPacket(2);
            WaitFor(() => table != null);
            thc.SendCalibrationFlushPacket(2);
            // Byte 7 value 5 is binary 101: bit 0 asks for a flush, and bits 1 and 2 give table 2.
            WaitFor(() => board.Last(Commands.CMD_CALIBRATION)[7] == 5);
            thc.Disconnect();

            Assert.Equal(2u, table.count);
            // IndexOf is used so the test does not rely on the order of the entries in the reply.
            Assert.Equal(118.5, table.results[Array.IndexOf(table.rawpoints, 1200u)]);
            Assert.Equal(139.25, table.results[Array.IndexOf(table.rawpoints, 1400u)]);
        }

        [Fact]
        public void Network_and_bootloader_broadcasts_reach_the_board_with_their_fields()
        {
            THCControl thc = new THCControl(false, null);
            IPDevDescr found = THCControl.DiscoverDevices()[0];

            Assert.Equal(new uint[] { 7, 0x0A0200C0, 0x00FFFFFF, 0x010200C0 }, Broadcast(() => thc.SendChangeIPPacket(7, 0x0A0200C0, 0x00FFFFFF, 0x010200C0), Commands.CMD_CHANGE_IP));
            Assert.Equal(new uint[] { 7, 0, 0, 0 }, Broadcast(() => thc.SendChangeIPPacket(7), Commands.CMD_CHANGE_IP));
            Assert.Equal(new uint[] { 7, 0x0C0AA8C0, 0x00FFFFFF, 0 }, Broadcast(() => thc.SendIPDefault(7), Commands.CMD_CHANGE_IP));
            // The broadcast form puts 0xFFFFFFFF where the other forms put their first argument.
            Assert.Equal(new uint[] { 0xFFFFFFFF, 0x0C0AA8C0, 0x00FFFFFF, 0 }, Broadcast(THCControl.SendIPDefaultBCast, Commands.CMD_CHANGE_IP));
            // The old-style form has no leading word, so the address starts in the first word.
            Assert.Equal(new uint[] { 0x0C0AA8C0, 0x00FFFFFF, 0, 0 }, Broadcast(THCControl.SendIPDefaultBCastOldStyle, Commands.CMD_CHANGE_IP));
            // The bootloader packet carries the serial of the descriptor it is given.
            Assert.Equal(new uint[] { ThcBoard.Serial }, Broadcast(() => THCControl.SendBootloaderPacket(found), Commands.CMD_BOOTLOADER));
        }

        [Fact]
        public void Unsubscribing_closes_the_session_after_silence_and_Disconnect_closes_it_cleanly()
        {
            THCControl thc = Connected(new THCControl("session", "start"));
            Stopwatch silence = Stopwatch.StartNew();

            thc.SendSubscribePacket(false);
            WaitFor(() => !thc.online);
            Assert.InRange(silence.ElapsedMilliseconds, 1400, 2500);

            // The same instance reconnects, and a second Disconnect on the closed session must
            // pass without error.
            Connected(thc).Disconnect();
            Assert.False(thc.online || thc.connecting);
            thc.Disconnect();
        }

        [Fact]
        public void Disconnect_ends_the_session_while_status_still_arrives()
        {
            // The board is stopped so this socket can own port 32453 on the board's address.
            board.Stop();
            using (UdpClient streaming = new UdpClient(new IPEndPoint(BoardAddress, THCConstants.cADCPort)))
            {
                THCControl thc = new THCControl("streaming", "start");
                IPEndPoint client = null;
                byte[] status = new byte[24];
                Convertor.UInt32ToArray(THCConstants.cTHCSignature, status, 0);
                status[20] = 0xEE; // makes the byte sum zero
                thc.Connect(BoardAddress);
                // The first packet from THCControl gives the endpoint to stream back to.
                streaming.Receive(ref client);
                // Status keeps arriving every measure period while Disconnect runs. Running
                // Disconnect in a task with a 3-second wait turns a hang into a failure.
                using (new System.Threading.Timer(delegate { streaming.Send(status, status.Length, client); }, null, 0, THCConstants.cTHCMeasureTimeMS))
                {
                    WaitFor(() => thc.online);
                    Assert.True(System.Threading.Tasks.Task.Run(() => thc.Disconnect()).Wait(3000));
                }
                Assert.False(thc.online || thc.connecting);
                Assert.True(LogHas("streaming", "Сессия закрыта..."));
            }
        }

        [Fact]
        public void Session_closes_on_an_unknown_packet_a_failing_handler_and_silence()
        {
            board.Stop();
            using (UdpClient silent = new UdpClient(new IPEndPoint(BoardAddress, THCConstants.cADCPort)))
            {
                THCControl thc = new THCControl(false, null);
                thc.OnIdentData += delegate(IPDevDescr a_device) { throw new InvalidOperationException(); };
                byte[] unknown = new byte[16];
                // The 24-byte ident makes the throwing OnIdentData handler run, and null sends
                // nothing at all.
                byte[] ident = new byte[24];
                Convertor.UInt32ToArray(THCConstants.cTHCSignature, unknown, 0);
                Convertor.UInt32ToArray(THCConstants.cTHCSignature, ident, 0);

                foreach (byte[] reply in new[] { unknown, ident, null })
                {
                    IPEndPoint client = null;
                    thc.Connect(BoardAddress);
                    // The connecting flag is true as soon as Connect returns.
                    Assert.True(thc.connecting);
                    silent.Receive(ref client);
                    Stopwatch closing = Stopwatch.StartNew();
                    if (reply != null)
                        silent.Send(reply, reply.Length, client);
                    WaitFor(() => !thc.connecting);
                    // A reply is expected to close the session within a second, while silence
                    // closes it only after 1.4 to 2.5 seconds.
                    Assert.InRange(closing.ElapsedMilliseconds, reply != null ? 0 : 1400, reply != null ? 1000 : 2500);
                    // Packets left from this round are drained so the next Receive sees the first
                    // packet of the new Connect.
                    while (silent.Available > 0)
                        silent.Receive(ref client);
                }
            }
        }
    }
}
