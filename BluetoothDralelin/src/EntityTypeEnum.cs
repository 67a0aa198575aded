/*
 * Declares two enums: the outcomes of a BLE connection attempt, and the numeric codes that
 * identify entity types. Entity codes are set explicitly and are not contiguous. Several codes are
 * declared out of numeric order, and Undefined and All share one value.
 */
namespace Bluetooth.Dralelin
{
	/// <summary>
	/// Values are implicit, so Connected is 0 and AndroidGattError_133 is 4; inserting or
	/// reordering members changes every value after that point.
	/// </summary>
	public enum BLEConnectResultEnum
    {
        Connected,
        NotAvailable,
        Failed,
        Error,
        AndroidGattError_133
    }

    public enum EntityTypeEnum
    {
        /// <summary>
        /// Undefined and All both equal 0xFFFF (65535), so comparisons cannot tell them apart, and
        /// which of the two names ToString returns for that value is not specified.
        /// </summary>
        Undefined = 0xFFFF,
        Output = 0,
        Reader = 1,
        Relay = 2,
        Bell = 3,
        Door = 4,
        ModuleTable = 5,
        Zone = 6,
        Keypad = 7,
        Macro = 8,
        Input = 9,
        Partition = 10,
        User = 11,
        Card = 12,
        UserCode = 13,
        System = 14,
        Resource = 15,
        Access = 16,
        HWEvent = 17,
        RTC = 18,
        VLockControl = 19,
        HWModuleInfo = 20,
        InputHW = 21,
        Schedule = 22,
        ScheduleException = 23,
        AccessLevel = 24,
        Firmware = 25,
        ZoneOptionTemplate = 26,
        ReportingCentral = 27,
        IPConnection = 28,
        SmokeDetector_NotSupported = 29,
        LearningMode = 30,
        SystemLog = 31,
        OutputPWM = 32,
        KeypadInternal = 33,
        Hardware = 34,
        PlugNPlay = 35,
        PlugNPlaySlave = 36,
        DoorLock = 37,
        UserLogin = 38,
        HWTrouble = 39,
        Module = 40,
        SelfTest = 41,
        Battery = 42,
        SmartSupplyOutput = 43,
        PrimaryPower = 44,
        Tamper = 45,
        Record = 46,
        PullStation = 47,
        Distribution = 48,
        LEDStatus = 49,
        TactSwitch = 50,
        WebPage = 51,
        Accelerometer = 52,
        LCDDisplay = 53,
        TemperatureSensor = 54,
        ExpansionPort = 55,
        OS = 56,
        Dialer = 57,
        IPClient = 58,
        SlavePower = 59,
        GlobalAccessLevel = 60,
        Sync = 61,
        WatchDog = 62,
        DoorStatusSync = 63,
        Interlock = 64,
        SchlagePIM = 65,
        SchlageAPM = 66,
        SerailPortConfiguration = 67,
        EthernetConfiguration = 68,
        Email = 69,
        EmailSettings = 70,
        AntiPassback = 71,
        Camera = 72,
        MasterController = 73,
        Https = 74,
        SSL = 75,
        SDK = 76, // for SDK MasterController forward setting 
        // Voltage Lock //
        VoltageLock = 77,

        // Macro Timer //
        MacroTimer = 78,
        MacroCounter = 79,

        /// <summary>
        /// Codes around here are out of declaration order: DoorOffLine is 82 while Elevator,
        /// declared after it, is 81, and the numbers 90 and 95 are not used.
        /// </summary>
        NetworkWatchdog = 80,
        DoorOffLine = 82,
        // Elevator //
        Elevator = 81,
        ElevatorFloor = 83,
        ElevatorFloorGroup = 84,
        MusteringReport = 85,
		// Assa Abloy Wireless Hub //
		AssaAbloyHub = 86,
		AssaAbloyDoorHandle = 87,
        License = 88,
        LockDown = 89,
        // Texecom Elite //
        Texecom = 91,
        TexecomClient = 92,
        TexecomServer = 93,

        CustomDefault = 94,

        RS485 = 96,
        DESFireAppIdMaster = 97,
        DESFireAppIdSlave = 98,
        
        RFLF = 99,
        
        SiteSetting = 100,

        DralelinFinder = 101,

        FirmwareDispatch = 102,

        /// <summary>
        /// Numbering jumps from 102 to 120, so 103 through 119 are unassigned; a cast from one of
        /// those numbers gives an unnamed value.
        /// </summary>
        AccessLevelGroup = 120,
        AccessLevelGlobal = 121,
        FloorPlan = 122,
         

        MacroCommandGroup = 201,

        ExtraCounter = 207,

		USBMaster = 214,

        MemoryStatus = 215,
        
        WebTLS = 216,

        /// <summary>
        /// Declared after 216 but valued 123, which continues the 120 range next to FloorPlan
        /// (122).
        /// </summary>
        SyncArea = 123,

        All = 0xFFFF
    };
}
