using System;

// 2014-01-13 : Added reading of min and max current.

namespace ZennoRix.THC
{
	public partial class THCData
	{
		/// <summary>
		/// Low 12 bits of the status word at offset 8, so the value is always in 0..4095.
		/// </summary>
		public UInt32 raw;
		public double Voltage;
		public UInt32 Time;

        
		public bool MovementEnabled;
        public bool RegulationEnabled;
        public bool PierceOver;
        public bool TorchOn;
        public bool ArcOK;
		public bool MoveUP;
        public bool MoveDOWN;
        
        public UInt32 CurrentMinRAW;
        public UInt32 CurrentMaxRAW;
        public UInt32 Current;        
        // Min current is encoded in 12 bits and max current is encoded in 12 bits
        // Current currently used for adjustments is encoded in 8 bits


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public THCData(byte[] packet)
        {
			UInt32 t1,t2;

			RaiseSharedEvent();
			k8PHXovjwgkw2nE7khB(this);

			// Packet layout as read here: Time at offset 4, status word at offset 8, voltage at
			// offset 12, optional current word at offset 16. The packet must hold at least 16
			// bytes, or ReadUInt32 throws IndexOutOfRangeException.
			t1 = ReadUInt32(packet, 8);
            raw = t1 & 4095;
            Voltage = ConvertRawToVoltage(ReadUInt32(packet, 12));
            Time = ReadUInt32(packet, 4);

            // Status word bits: 12 movement, 13 regulation, 14 torch, 15 arc OK, 16 up, 17 down,
            // 18 pierce over. PierceOver is read out of bit order, so keep this mapping when
            // editing.
            MovementEnabled = (t1 & (1 << 12)) != 0;
            RegulationEnabled = (t1 & (1 << 13)) != 0;
            PierceOver = (t1 & (1 << 18)) != 0;
            TorchOn = (t1 & (1 << 14)) != 0;
            ArcOK = (t1 & (1 << 15)) != 0;

			MoveUP = (t1 & (1 << 16)) != 0;                
			MoveDOWN = (t1 & (1 << 17)) != 0;

			// The current word at offsets 16..19 is read when the packet holds it, that is from
			// 20 bytes on; a shorter packet gets zero currents.
			if (packet.Length >= THCConstants.cMeasurementPackSize)
			{
				t2 = ReadUInt32(packet, 16);

				// Bits 0..11 hold the minimum, bits 12..23 the maximum and bits 24..31 the
				// current. For example, 0x05064032 gives min 0x032 = 50, max 0x064 = 100 and
				// current 0x05 = 5.
				CurrentMinRAW = t2 & 4095;				
				CurrentMaxRAW = (t2 >> 12) & 4095;
				Current = (t2 >> 24) & 255;
            }
            else
            {
				Current = CurrentMaxRAW = CurrentMinRAW = 0;
            }
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private UInt32 ReadUInt32(byte[] packet, int offset)
		{
			// Little-endian: the byte at offset is the least significant. For example, bytes 0x10
			// 0x00 0x01 0x00 give 0x00010010 = 65552.
			return (UInt32)(packet[offset + 0]) +
				((UInt32)(packet[offset + 1]) << 8) +
				((UInt32)(packet[offset + 2]) << 16) +
				((UInt32)(packet[offset + 3]) << 24);
		}

        // Convert UInt32 value to double using a new 16.16 format
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static double ConvertInternalToDouble(UInt32 value)
		{
			// Unsigned 16.16 fixed point: 0x00018000 = 98304, and 98304 / 65536 = 1.5.
			int scaler = (1 << THCConstants.cTHCADCVoltSift);
			return value / (double)scaler;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static double ConvertInternalOldToDouble(UInt16 value)
		{
			// Older 12.4 format: 24 / 16 = 1.5.
			int scaler = (1 << THCConstants.cTHCADCVoltSift_old);
			return value / (double)scaler;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static UInt32 ConvertDoubleToInternal(double value)
		{            
			int scaler = (1 << THCConstants.cTHCADCVoltSift);
			// The cast truncates toward zero, so 1.99999 gives 131071, not 131072. Negative values
			// or values of 65536 and above do not fit in UInt32, and the result is undefined in an
			// unchecked context.
			return (UInt32)(value * scaler);
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static THCData()
		{
			InitializeLibrary();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void RaiseSharedEvent()
		{
			EventHub.dZVyyZqpwDuVFSQX4a.Aw0h9nozroaH2();
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static double ConvertRawToVoltage(uint value)
		{
			return ConvertInternalToDouble(value);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeLibrary()
		{
			NativeBootstrap.hkfgSqkB77ftGgQNwk.kLjw4iIsCLsZtxc4lksN0j();
		}

	 }
}
