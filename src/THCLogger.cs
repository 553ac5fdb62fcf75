/*
 * Writes a timestamped text log of torch height controller readings, torch and voltage settings
 * and calibration tables. The constructor deletes earlier log files kept directly in the process's
 * current directory, rotates up to four backups of the previous log in a data folder built from
 * that directory, opens a new auto-flushing writer and writes the header line. Each Add method
 * first writes a timestamp, then one or more lines, and writes nothing when the writer could not
 * be opened. File names, suffixes, format strings and labels all come from GetResourceString by
 * number. Close releases the file once logging ends.
 */
using System;
using System.IO;

namespace ZennoRix.THC
{
	public partial class THCLogger
	{
		string th_dir;
		string th_datadir;

        StreamWriter INFlogger;        
        FileStream INFlogger_fs;

		/// <summary>
		/// Static, so all loggers share one value; each constructor overwrites it with the local
		/// time.
		/// </summary>
		static DateTime LastWriteTime;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public THCLogger(string FileName, string aFileHeader)
		{
			string logFile;
			string backup1;
			string backup2;
			string backup3;
			string backup4;

			RaiseLoggerEvent();
		    // This value stays only if the try block fails before th_dir is reassigned below.
		    th_dir = (string)GetResourceString(1044);
			xBCXkwviDPEBBlnNQrd(this);

			// Any failure in folder creation, rotation or opening is swallowed; INFlogger then
			// stays null, so later writes do nothing while the header call still runs.
			try
			{
				th_dir = (string)GetCurrentDirectory();
				th_datadir = Path.Combine(th_dir, (string)GetResourceString(1064));

				// All five names share one base, the data folder plus FileName, and differ only in
				// the appended suffix.
				logFile = Path.Combine(th_datadir, FileName) + (string)GetResourceString(1076);
				backup1 = Path.Combine(th_datadir, FileName) + (string)GetResourceString(1088);
				backup2 = Path.Combine(th_datadir, FileName) + (string)GetResourceString(1104);
				backup3 = Path.Combine(th_datadir, FileName) + (string)GetResourceString(1120);
				backup4 = Path.Combine(th_datadir, FileName) + (string)GetResourceString(1136);

				// Gets the current directory as base, not the data folder, so it clears logs kept
				// beside the program rather than the rotated set.
				DeleteOldLogFiles(Path.Combine(th_dir, FileName));

				if (!Directory.Exists(th_datadir))
				{
					Directory.CreateDirectory(th_datadir);
				}

				// Rotation runs oldest first: delete backup4, then move 3 to 4, 2 to 3, 1 to 2 and
				// the log to 1, so each File.Move targets a name just freed; File.Move fails when
				// the target exists. With only the log and backup1 present, backup1 becomes
				// backup2 and the log becomes backup1. A failed move ends the try block, so no
				// writer is opened.
				if (File.Exists(backup4))
				{
					File.Delete(backup4);
				}
				if (File.Exists(backup3))
				{
					File.Move(backup3, backup4);
				}
				if (File.Exists(backup2))
				{
					File.Move(backup2, backup3);
				}
				if (File.Exists(backup1))
				{
					File.Move(backup1, backup2);
				}
				if (File.Exists(logFile))
				{
					File.Move(logFile, backup1);
				}

				// The old log was moved away, so the writer starts an empty file; AutoFlush pushes
				// each line to disk as it is written.
				INFlogger = new StreamWriter(logFile);
				INFlogger.AutoFlush = true;
			}
			catch
			{
			}

			LastWriteTime = System.DateTime.Now;

			// The header goes through AddString, so it also gets a timestamp and a write failure
			// is ignored.
			AddString(aFileHeader);
        }

        /// <summary>
        /// Deletes the log and its first two backup names at logPath, plus every file in the
        /// current directory that matches either of two resource search patterns. One try covers
        /// all steps, so the first failed delete silently skips the rest.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void DeleteOldLogFiles(string logPath)
		{
			string logFile;
            string backup1;
            string backup2;
            string[] oldLogs1;
            string[] oldLogs2;

			try
            {
				logFile = logPath + (string)GetResourceString(1076);
				backup1 = logPath + (string)GetResourceString(1088);
				backup2 = logPath + (string)GetResourceString(1104);

				// Directory.GetFiles applies the pattern as a wildcard to the top directory only;
				// both lists are taken before any file is deleted.
				oldLogs1 = Directory.GetFiles((string)GetCurrentDirectory(), (string)GetResourceString(1152));
				oldLogs2 = Directory.GetFiles((string)GetCurrentDirectory(), (string)GetResourceString(1190));

				if (File.Exists(logFile))
				{
					File.Delete(logFile);
				}
				if (File.Exists(backup1))
				{
					File.Delete(backup1);
				}
				if (File.Exists(backup2))
				{
					File.Delete(backup2);
				}

				for (int i = 0; i < oldLogs1.Length; i++)
				{
					File.Delete(oldLogs1[i]);
				}
				for (int i = 0; i < oldLogs2.Length; i++)
				{
					File.Delete(oldLogs2[i]);
				}
            }
            catch
            {
            }
        }



        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Close()
		{
			if (INFlogger != null)
			{
				INFlogger.Close();
			}
			if (INFlogger_fs != null)
			{
				INFlogger_fs.Close();
			}
		}



        /// <summary>
        /// Writes the formatted local time and a separator without a newline, so the following
        /// WriteLine finishes the same line.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void WriteTimestamp()
		{
			if (INFlogger != null)
			{
				INFlogger.Write(System.DateTime.Now.ToString((string)GetResourceString(1232)) + (string)GetResourceString(1282));
			}
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void AddString(string a_string)
		{
			// WriteTimestamp checks for a missing writer itself; the try block here turns a null
			// writer into a silent no-op.
			WriteTimestamp();
			try
			{
				INFlogger.WriteLine(a_string);
			}
			catch
			{
			}
		}

        /// <summary>
        /// Writes nine fields into one line; the array order fixes placeholders {0} to {8}, Voltage
        /// first and PierceOver last. The current fields are not logged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void AddTHCData(THCData a_data)
		{
			WriteTimestamp();
			if (INFlogger != null)
			{
				INFlogger.WriteLine((string)FormatString(GetResourceString(1288), new object[]
				{
					a_data.Voltage,
					a_data.ArcOK,
					a_data.TorchOn,
					a_data.MovementEnabled,
					a_data.RegulationEnabled,
					a_data.raw,
					a_data.MoveUP,
					a_data.MoveDOWN,
					a_data.PierceOver
				}));
			}
		}



        /// <summary>
        /// TorchOn picks one of two resource labels; UseArcOk true leaves the second slot empty,
        /// false fills it with a resource text. The three delays follow as {2} to {4}.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void AddTHCTorch(bool TorchOn, bool UseArcOk, int reg_delay, int arc_ok_fail_delay, int pierce_delay)
		{
			WriteTimestamp();
			if (INFlogger != null)
			{
				INFlogger.WriteLine((string)FormatString(GetResourceString(1506), new object[]
				{
					TorchOn ? GetResourceString(1722) : GetResourceString(1712),
					UseArcOk ? "" : GetResourceString(1730),
					reg_delay,
					arc_ok_fail_delay,
					pierce_delay
				}));
			}
		}

        /// <summary>
        /// Voltage, VoltageMax and VoltageHyst fill placeholders {0}, {1} and {2}.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void AddTHCVoltage(double Voltage, double VoltageMax, double VoltageHyst)
		{
			WriteTimestamp();
			if (INFlogger != null)
			{
				INFlogger.WriteLine((string)FormatString(GetResourceString(1742), new object[]
				{
					Voltage,
					VoltageMax,
					VoltageHyst
				}));
			}
		}

        /// <summary>
        /// Writes an opening line, a count line, one line per calibration point and a closing line.
        /// With count 3, rows 0, 1 and 2 each join the index, the raw point and the result, each
        /// formatted by its own resource format. Both rawpoints and results must hold at least
        /// count entries.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void AddTHCCalibration(THCCalibrationData aData)
		{
			WriteTimestamp();
			if (INFlogger == null)
			{
				return;
			}

			INFlogger.WriteLine((string)GetResourceString(1832));
			INFlogger.WriteLine((string)ConcatThree(GetResourceString(1838), aData.count.ToString(), GetResourceString(1904)));
			for (int ix = 0; ix < aData.count; ix++)
			{
				INFlogger.WriteLine((string)ConcatParts(new string[]
				{
					ix.ToString(),
					(string)GetResourceString(1934),
					aData.rawpoints[ix].ToString((string)GetResourceString(1032)),
					(string)GetResourceString(1946),
					aData.results[ix].ToString((string)GetResourceString(1956))
				}));
			}
			INFlogger.WriteLine((string)GetResourceString(1964));
		}

        /// <summary>
        /// Runs once, before the first use of the type.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static THCLogger()
		{
			InitializeLibrary();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void RaiseLoggerEvent()
		{
			EventHub.dZVyyZqpwDuVFSQX4a.Aw0h9nozroaH2();
		}

        /// <summary>
        /// Returns object; every caller casts the result to string.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetResourceString(int o)
		{
			return ResourceLookup.NPkfXBHToeD3vxxBHD.wAtMbFNcpZ(o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetCurrentDirectory()
		{
			return Environment.CurrentDirectory;
		}

		/// <summary>
		/// From here to ConcatParts each helper wraps one framework call, taking and returning
		/// object and casting inside, so an argument of another type raises InvalidCastException at
		/// the cast.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object CombinePath(object o, object ab)
		{
			return Path.Combine((string)o, (string)ab);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object o, object ab)
		{
			return (string)o + (string)ab;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool DirectoryExists(object o)
		{
			return Directory.Exists((string)o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object CombinePathParts(object o)
		{
			return Path.Combine((string[])o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object EnsureDirectory(object o)
		{
			return Directory.CreateDirectory((string)o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool FileExists(object o)
		{
			return File.Exists((string)o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void DeleteFile(object o)
		{
			File.Delete((string)o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void MoveFile(object o, object ab)
		{
			File.Move((string)o, (string)ab);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void SetAutoFlush(object o, bool ab)
		{
			((StreamWriter)o).AutoFlush = ab;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static DateTime GetNow()
		{
			return DateTime.Now;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetFilesIn(object o, object ab)
		{
			return Directory.GetFiles((string)o, (string)ab);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void CloseWriter(object o)
		{
			((TextWriter)o).Close();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void CloseStream(object o)
		{
			((Stream)o).Close();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void WriteText(object o, object ab)
		{
			((TextWriter)o).Write((string)ab);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void WriteLineText(object o, object ab)
		{
			((TextWriter)o).WriteLine((string)ab);
		}

		/// <summary>
		/// string.Format throws FormatException when the format names an index beyond the array;
		/// the Add methods call it outside any try, so that error reaches their caller.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object FormatString(object o, object ab)
		{
			return string.Format((string)o, (object[])ab);
		}

		/// <summary>
		/// String + treats null as empty; with count 5 the result is the label, then "5", then the
		/// suffix.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ConcatThree(object o, object ab, object ac)
		{
			return (string)o + (string)ab + (string)ac;
		}

		/// <summary>
		/// string.Concat treats null elements as empty strings.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ConcatParts(object o)
		{
			return string.Concat((string[])o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeLibrary()
		{
			NativeBootstrap.hkfgSqkB77ftGgQNwk.kLjw4iIsCLsZtxc4lksN0j();
		}
	}
}
