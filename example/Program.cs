/*
 * Drives one scripted session from the console. The three handlers only print what the board sends
 * back, while Main sends commands and uses fixed sleeps instead of waiting for the replies, so a
 * slow board can leave the calibration table unprinted.
 */
using System;
using System.Net;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.THC;

namespace ZennoRix.THC.Example
{
    /// <summary>
    /// Finds THC boards, connects to the first one (or to the address given as the argument),
    /// sets a voltage, switches the torch, calibrates two points, reads the table back and
    /// disconnects.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPDevDescr[] boards = THCControl.DiscoverDevices();
            foreach (IPDevDescr board in boards)
                Console.WriteLine("Found " + board + " at " + board.Address);
            // An address argument is used even when discovery found nothing; without one, the
            // first discovered board is taken.
            if (args.Length == 0 && boards.Length == 0)
            {
                Console.WriteLine("No board found.");
                return;
            }
            IPAddress address = args.Length > 0 ? IPAddress.Parse(args[0]) : boards[0].Address;

            // The first argument names the log the session writes, as the tests read a log under
            // the same name.
            THCControl thc = new THCControl("example", "Example started");
            int readings = 0;
            thc.OnIdentData += delegate(IPDevDescr a_device) { Console.WriteLine("Ident: " + a_device); };
            thc.OnReceive += delegate(THCData a_data)
            {
                // Only every twentieth status is printed (counts 20, 40, ...), and the atomic
                // increment keeps the count exact if the handler runs on another thread.
                if (Interlocked.Increment(ref readings) % 20 == 0)
                    Console.WriteLine("Reading: " + a_data.Voltage + " V, raw " + a_data.raw + ", torch " + a_data.TorchOn + ", arc OK " + a_data.ArcOK + ", current " + a_data.Current);
            };
            thc.OnCalibrationData += delegate(THCCalibrationData a_data)
            {
                Console.WriteLine("Calibration table, " + a_data.count + " entries:");
                for (int i = 0; i < a_data.count; i++)
                    Console.WriteLine("  raw " + a_data.rawpoints[i] + " = " + a_data.results[i] + " V");
            };

            Console.WriteLine("Connecting to " + address);
            // Connect returns while the session is still connecting, so online is read after a
            // half-second pause and may still be false.
            thc.Connect(address);
            Thread.Sleep(500);
            Console.WriteLine("Online: " + thc.online);

            thc.SendVoltagePacket(120, 200, 1.5, 0);
            thc.SendControlPacket(true, true, 500, 3000, 800);
            Thread.Sleep(700);

            thc.SendCalibrationPacket(118.5, 0);
            thc.SendVoltagePacket(140, 200, 1.5, 0);
            thc.SendCalibrationPacket(139.25, 0);
            // The reply arrives through OnCalibrationData, which the 700 ms sleep gives time to
            // print.
            thc.SendCalibrationGetPacket(0);
            Thread.Sleep(700);

            // The torch is switched off before the session ends.
            thc.SendControlPacket(false, true, 500, 3000, 800);
            thc.Disconnect();
            Console.WriteLine("Disconnected, online: " + thc.online);
        }
    }
}
