/*
 * Holds the shared constants: the packet signature and marker, fixed packet sizes, the ADC port,
 * voltage shift amounts and flags, plus the Mach3 identifiers for notifications, DROs, LEDs and a
 * button. THCCalTable and THCCalibrationData both read cFlagCalExtended to choose the entry size
 * in calibration packets.
 */
namespace ZennoRix.THC
{
    public static class THCConstants
    {
        public const int cMinPLCMPlugVerStable = 10;
        public const int cMinPLCMPlugVerTest = 1622;

        public const uint cTHCSignature = 0x57433246;
        /// <summary>
        /// All 32 bits set.
        /// </summary>
        public const uint cCalibrationDataMarker = 0xFFFFFFFF;
        public const int cDiscoverPackSize = 8;
        public const int cBootloaderPackSize = 12;
        public const int cCalibrationGetPackSize = 8;
        /// <summary>
        /// The 12-byte header only; entries follow, so real calibration packets are usually longer.
        /// </summary>
        public const int cCalibrationPackSize = 12; // min
        public const int cControlPackSize = 16;
        public const int cSubscribePackSize = 16;
        public const int cChangeIPPackSize = 24;
        public const int cIdentPackSize = 24;
        public const int cVoltagePackSize = 20;
        public const int cMeasurementPackSize = 20;
        public const int cADCPort = 32453;
        /// <summary>
        /// Separate shift amounts for the current and old conversions, matching the two converters
        /// THCCalibrationData calls.
        /// </summary>
        public const int cTHCADCVoltSift = 16;
        public const int cTHCADCVoltSift_old = 4;
        public const int cArcOkUnused = 0xFFFF;
        /// <summary>
        /// Bit tested in the flags at byte 10 of a calibration packet and written by THCCalTable;
        /// when set, each entry takes 8 bytes instead of 4.
        /// </summary>
        public const int cFlagCalExtended = 1;
        /// <summary>
        /// Expressed in milliseconds, as the name states.
        /// </summary>
        public const int cTHCMeasureTimeMS = 30;
        public const int cMACH3_NotifyIDPlasmaProcess = 23456;
        public const int cMACH3_NotifyIDPlasmaProcessSaveAsNew = 23457;
        public const int cMACH3_NotifyIDPlasmaProcessSave = 23458;
        public const int cMACH3_NotifyIDPlasmaProcessRevert = 23459;
        
        /*=== WCF MACH3 PLC_THC LED INPUT STATUSES ===*/
        public const int cMACH3_DRO_THC_Min_vel = 82;
        public const int cMACH3_LED_THC_Antidive = 70;
        public const int cMACH3_LED_THC_Enable = 24;
        public const int cMACH3_LED_XY_Rotated = 108;
        public const int cMACH3_LED_GCode_Exec = 804;

        /*=== WFC MACH3 PLC_THCBUTTON===*/

        public const int cMACH3_BUT_THCEnable = 123;

        public const int cMACH3_DRO_THCMax = 27;
        public const int cMACH3_DRO_THCMin = 65;
        
        public const int cMACH3_LED_XYRot_FirstPoint_Set = 1111;
        public const int cMACH3_LED_XYRot_SecondPoint_Set = 1112;
        /// <summary>
        /// The values 1326 through 1329 used here for LEDs also appear among the DRO constants
        /// below.
        /// </summary>
        public const int cMACH3_LED_ARC_OK_USED = 1326;     
        public const int cMACH3_THC_ONLINE = 1327;
        public const int cMACH3_LED_ARC_OK = 1328;
        public const int cMACH3_LED_THC_axis_a_rotate = 1329;

        public const int cMACH3_DRO_THC_XYRot_angle = 1110;

        /// <summary>
        /// The DRO block runs from 1326 to 1355 with gaps: 1350 is not assigned.
        /// </summary>
        public const int cMACH3_DRO_THC_Tip_height = 1326;
        public const int cMACH3_DRO_THC_plunge_feed = 1327;
        public const int cMACH3_DRO_THC_pierce_height = 1328;
        public const int cMACH3_DRO_THC_pierce_delay = 1329;
        public const int cMACH3_DRO_THC_cutting_height = 1330;
        public const int cMACH3_DRO_THC_cutting_feed = 1331;

        public const int cMACH3_DRO_THC_voltage_setup = 1332;
        public const int cMACH3_DRO_THC_voltage_curr = 1333;
        
        public const int cMACH3_DRO_THC_arc_ok_delay = 1334;

        public const int cMACH3_DRO_THC_mm_v = 1335;
        public const int cMACH3_DRO_THC_voltage_max = 1336;
        public const int cMACH3_DRO_THC_moving_height = 1337;
        public const int cMACH3_DRO_THC_divider = 1338;

        public const int cMACH3_DRO_THC_pierce_distance = 1339;
        public const int cMACH3_DRO_THC_pierce_pos_x = 1340;
        public const int cMACH3_DRO_THC_pierce_pos_y = 1341;
        public const int cMACH3_DRO_THC_ip = 1342;
        public const int cMACH3_DRO_THC_plugin_ver = 1343;
        public const int cMACH3_DRO_PLCM_plugin_ver = 1344;


        public const int cMACH3_DRO_THC_PID_Kd = 1345;
        public const int cMACH3_DRO_THC_PID_Ki = 1346;
        public const int cMACH3_DRO_THC_reg_feedrate_max = 1347;
        public const int cMACH3_DRO_THC_jump_pierce_mm = 1348;

        public const int cMACH3_DRO_THC_reg_limit_min = 1349;

        public const int cMACH3_DRO_THC_mode = 1351;
        /// <summary>
        /// These three are values of the cMACH3_DRO_THC_mode DRO, not identifiers.
        /// </summary>
        public const int cMACH3_Mode_Plasma = 0;
        public const int cMACH3_Mode_OxyFuelControlledZ = 1;
                public const int cMACH3_Mode_OxyFuelExternalZ = 2;

        public const int cMACH3_DRO_THC_preheat_time = 1352;
        /// <summary>
        /// The declaration order does not follow the numbers: the preheat height is 1355 and the
        /// regulation limits are 1353 and 1354.
        /// </summary>
        public const int cMACH3_DRO_THC_preheat_height = 1355;
        public const int cMACH3_DRO_THC_reg_lower_limit = 1353;
        public const int cMACH3_DRO_THC_reg_upper_limit = 1354;

        /// <summary>
        /// The numbers 1352 and 1353 are also used by the preheat time and regulation lower limit
        /// DROs above.
        /// </summary>
        public const int cMACH3_LED_THC_Preheat_Enabled = 1352;
        public const int cMACH3_LED_THC_Regulation_Enabled = 1353;
    }
}
