using System;
using System.IO;
using System.Threading;
using Xunit;
using ZennoRix.THC;
using ZennoRix.Tools;

namespace ZennoRix.THC.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// The path of a log file. The resource stand-in hands back each id as its text, so the data
        /// folder is 1064 and the log and first backup end in 1076 and 1088.
        /// </summary>
        internal static string LogPath(string a_name, string a_suffix = "1076")
        {
            return Path.Combine(Environment.CurrentDirectory, "1064", a_name + a_suffix);
        }

        internal static string[] ReadLog(string a_name, string a_suffix = "1076")
        {
            try
            {
                // Sharing read, write and delete lets the file be read while a logger still holds
                // it open.
                using (StreamReader reader = new StreamReader(new FileStream(LogPath(a_name, a_suffix), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
            catch (IOException)
            {
                // A missing log reads as empty, so LogHas gives false and WaitFor keeps polling.
                return new string[0];
            }
        }

        internal static bool LogHas(string a_name, string a_line)
        {
            return Array.Exists(ReadLog(a_name), l => l.EndsWith(a_line));
        }

        internal static void WaitFor(Func<bool> a_condition)
        {
            // Makes at most 100 tries 50 ms apart, about 5 seconds. The last check runs again so
            // the assertion reports the final state.
            for (int i = 0; i < 100 && !a_condition(); i++)
                Thread.Sleep(50);
            Assert.True(a_condition());
        }

        [Fact]
        public void A_second_logger_of_the_same_name_moves_the_first_log_to_the_first_backup()
        {
            new THCLogger("rotation", "first").Close();
            new THCLogger("rotation", "second").Close();

            // The first log was moved to the backup name ending in 1088 when the second logger of
            // that name opened.
            Assert.EndsWith("first", Assert.Single(ReadLog("rotation", "1088")));
            Assert.EndsWith("second", Assert.Single(ReadLog("rotation")));
        }

        [Fact]
        public void Each_add_method_writes_its_line()
        {
            // Builds one extended calibration entry: count 1, raw 1200 and 0x00768000, which is
            // 118.5 in 16.16.
            byte[] packet = new byte[20];
            Convertor.UInt16ToArray(1, packet, 8);
            Convertor.UInt16ToArray(THCConstants.cFlagCalExtended, packet, 10);
            Convertor.UInt32ToArray(1200, packet, 12);
            Convertor.UInt32ToArray(0x00768000, packet, 16);
            THCLogger logger = new THCLogger("lines", "header");

            logger.AddString("text");
            logger.AddTHCData(new THCData(new byte[20]));
            logger.AddTHCVoltage(120, 200, 1.5);
            logger.AddTHCTorch(true, false, 500, 3000, 800);
            logger.AddTHCCalibration(new THCCalibrationData(packet));
            logger.Close();

            string[] lines = ReadLog("lines");
            // Nine lines: the header, the text line and seven from the other add calls, whose text
            // is made of resource ids here.
            Assert.Equal(9, lines.Length);
            Assert.EndsWith("header", lines[0]);
            Assert.EndsWith("text", lines[1]);
            Assert.EndsWith("1288", lines[2]);
            Assert.EndsWith("1742", lines[3]);
            Assert.EndsWith("1506", lines[4]);
            Assert.EndsWith("1832", lines[5]);
            Assert.Equal("183811904", lines[6]);
            Assert.StartsWith("01934", lines[7]);
            Assert.Equal("1964", lines[8]);
        }

        [Fact]
        public void Control_logging_constructor_Logging_and_Log_write_into_the_log()
        {
            // Old logs are deleted so the waits can only succeed on lines from this run.
            foreach (string name in new[] { "Управляющая служба", "switched" })
                if (File.Exists(LogPath(name)))
                    File.Delete(LogPath(name));
            THCControl thc = new THCControl(true, "control start");
            WaitFor(() => LogHas("Управляющая служба", "control start"));

            thc.Logging(true, "switched", "switched start");
            WaitFor(() => LogHas("switched", "switched start"));
            // Each poll writes another message, so the wait succeeds once any of them reaches the
            // file.
            WaitFor(() => { thc.Log("message"); return LogHas("switched", "message"); });
        }
    }
}
