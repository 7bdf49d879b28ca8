// Stand-in for the types of Suprema's BioStar 2 SDK C# wrapper, written from the members that
// EvreRio uses, not from Suprema's code: result codes, enums, and the structs that EvreRio marshals,
// laid out to agree with what EvreRio allocates, indexes and copies by hand.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Declares the SDK result codes, device-type and event-code enums, one-byte authentication-mode
/// enums, buffer-size constants and sequential-layout structs, with no methods or state of their
/// own. Each fixed-size field uses ByValArray, so marshalled sizes and offsets follow only from
/// these declarations. For example, BS2Fingerprint.data holds 2 × BS2_TEMPLATE_SIZE = 768 bytes.
/// Structs nest other structs by value, or reach separate arrays through IntPtr fields, as
/// BS2UserFaceExBlob does. The caller must allocate, fill and read those arrays itself, and their
/// element counts come from fields such as numCards, numFingers and numFaces.
/// </summary>
public enum BS2ErrorCode
{
    BS_SDK_SUCCESS = 1,
    BS_SDK_ERROR_CANNOT_CONNECT = -201,
    BS_SDK_ERROR_NOT_CONNECTED = -202,
    BS_SDK_ERROR_CANNOT_FIND_DEVICE = -203,
    BS_SDK_ERROR_INVALID_PARAM = -204,
    BS_SDK_ERROR_TIMEOUT = -205,
    BS_SDK_ERROR_DEVICE_LOCKED = -206,
    BS_SDK_ERROR_NOT_SUPPORTED = -207,
    BS_SDK_ERROR_NOT_FOUND = -208,
    BS_SDK_ERROR_NOT_INITIALIZED = -209,
    BS_SDK_ERROR_CARD_CONFIG_MISSING = -210,
    BS_SDK_ERROR_DUPLICATE_CARD = -211,
    BS_SDK_ERROR_CAPTURE_LOW_QUALITY = -212,
    BS_SDK_ERROR_EXTRACTION_LOW_QUALITY = -213,
    BS_SDK_ERROR_NOT_SAME_FINGERPRINT = -214,
}

/// <summary>Device types. EvreRio compares raw numbers: 19 and 29 to 35 are face terminals.</summary>
public enum BS2DeviceTypeEnum : ushort
{
    FINGER_TERMINAL = 8,
    FINGER_KEYPAD_TERMINAL = 9,
    IO_MODULE = 14,
    FACE_TERMINAL = 19,
    VISUAL_FACE_TERMINAL = 30,
}

public enum BS2EventCodeEnum : ushort
{
    USER_ENROLL_SUCCESS = 0x1000,
    USER_DELETE_SUCCESS = 0x1100,
    USER_DELETE_ALL_SUCCESS = 0x1200,
    CARD_SCAN_SUCCESS = 0x2000,
    FINGER_SCAN_SUCCESS = 0x2100,
    FACE_SCAN_SUCCESS = 0x2200,
    SCAN_TIMEOUT = 0x2300,
    CARD_WRITTEN = 0x2400,
    CARD_ERASED = 0x2500,
    DOOR_UNLOCKED = 0x3000,
    DOOR_LOCKED = 0x3100,
    TIME_SET = 0x4000,
    DEVICE_LOCKED = 0x4100,
    DEVICE_UNLOCKED = 0x4200,
}

public enum BS2FingerAuthModeEnum : byte { NONE = 0, BIOMETRIC_ONLY = 1, BIOMETRIC_PIN = 2 }
public enum BS2CardAuthModeEnum : byte { NONE = 0, CARD_ONLY = 1, CARD_BIOMETRIC = 2, CARD_PIN = 3 }
public enum BS2IDAuthModeEnum : byte { NONE = 0, ID_BIOMETRIC = 1, ID_PIN = 2 }
public enum BS2FaceAuthModeEnum : byte { NONE = 0, BIOMETRIC_ONLY = 1, BIOMETRIC_PIN = 2 }
public enum BS2UserSecurityLevelEnum : byte { DEFAULT = 0, LOWER = 1, LOW = 2, NORMAL = 3, HIGH = 4, HIGHER = 5 }
public enum BS2FingerprintFlagEnum : byte { NONE = 0, DURESS = 1 }
/// <summary>Card reader models: O = smart card reader, then MIFARE, DESFire or iCLASS, P = proximity, W = Wiegand.</summary>
public enum BS2CardModelEnum : ushort { NONE = 0, OMPW = 1, ODPW = 2, OIPW = 3 }

public static class BS2Environment
{
    public const int BS2_MAX_NAME_LEN = 144;
    public const int BS2_PIN_HASH_SIZE = 32;
    public const int BS2_USER_ID_SIZE = 32;
    public const int BS2_USER_NAME_LEN = 192;
    public const int BS2_CARD_DATA_SIZE = 32;
    public const int BS2_TEMPLATE_SIZE = 384;
    public const int BS2_FACE_TEMPLATE_EX_SIZE = 552;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2SimpleDeviceInfo
{
    public uint id;
    public ushort type;
    public byte connectionMode;
    public uint ipv4Address;
    public ushort port;
    public byte userNameSupported;
    public byte pinSupported;
    public byte cardSupported;
    public byte fingerSupported;
    public byte faceSupported;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2SimpleDeviceInfoEx
{
    public uint supported;   // 0x40000: scans visual faces (BS2FaceExWarped)
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Version
{
    public byte major;
    public byte minor;
    public byte ext;
    public byte reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2FactoryConfig
{
    public uint deviceID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] modelName;
    public BS2Version firmwareVer;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] firmwareRev;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2User
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_ID_SIZE)] public byte[] userID;
    public byte formatVersion;
    public byte flag;
    public ushort version;
    public byte numCards;
    public byte numFingers;
    public byte numFaces;
    public byte reserved;
    public uint authGroupID;
    public uint faceChecksum;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2UserSetting
{
    public uint startTime;
    public uint endTime;
    public byte fingerAuthMode;
    public byte cardAuthMode;
    public byte idAuthMode;
    public byte securityLevel;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2UserSettingEx
{
    public byte faceAuthMode;
    public byte fingerprintAuthMode;
    public byte cardAuthMode;
    public byte idAuthMode;
}

/// <summary>A user with pointers to its numCards BS2CSNCard, numFingers BS2Fingerprint and numFaces
/// BS2Face (or, from visual face terminals, BS2FaceExWarped at faceExObjs).</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BS2UserFaceExBlob
{
    public BS2User user;
    public BS2UserSetting setting;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_NAME_LEN)] public byte[] name;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_PIN_HASH_SIZE)] public byte[] pin;
    public IntPtr cardObjs;
    public IntPtr fingerObjs;
    public IntPtr faceObjs;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] accessGroupId;
    public BS2UserSettingEx settingEx;
    public IntPtr faceExObjs;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2CSNCard
{
    public byte type;
    public byte size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_CARD_DATA_SIZE)] public byte[] data;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Fingerprint
{
    public byte index;
    public byte flag;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2 * BS2Environment.BS2_TEMPLATE_SIZE)] public byte[] data;
}

/// <summary>Written by hand by EvreRio: index, templates, flag at 0..2, imageLen at 4, image at 8, then templates.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BS2Face
{
    public byte faceIndex;
    public byte numOfTemplate;
    public byte flag;
    public byte reserved;
    public ushort imageLen;
    public ushort reserved2;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16384)] public byte[] imageData;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 90240)] public byte[] templateData;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2TemplateEx
{
    public byte isIR;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] reserved;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_FACE_TEMPLATE_EX_SIZE)] public byte[] data;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2FaceExWarped
{
    public byte faceIndex;
    public byte numOfTemplate;
    public byte flag;
    public byte reserved;
    public uint imageLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40960)] public byte[] imageData;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] unused;
    public ushort irImageLen;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30720)] public byte[] irImageData;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public BS2TemplateEx[] templateEx;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2FaceConfig
{
    public byte securityLevel;
    public byte enrollThreshold;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Card
{
    public byte isSmartCard;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1680)] public byte[] cardUnion;   // a BS2CSNCard or a BS2SmartCardData
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2SmartCardHeader
{
    public ushort hdrCRC;    // over the rest of the header
    public ushort cardCRC;   // over the rest of the card
    public byte cardType;
    public byte numOfTemplate;
    public ushort templateSize;
    public ushort issueCount;
    public byte duressMask;
    public byte numOfFaceTemplate;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2SmartCardCredentials
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_PIN_HASH_SIZE)] public byte[] pin;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1536)] public byte[] templateData;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AccessOnCardData
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public ushort[] accessGroupID;
    public uint startTime;
    public uint endTime;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2SmartCardData
{
    public BS2SmartCardHeader header;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_CARD_DATA_SIZE)] public byte[] cardID;
    public BS2SmartCardCredentials credentials;
    public BS2AccessOnCardData accessOnData;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2MifareCard
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] primaryKey;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] secondaryKey;
    public byte startBlockIndex;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2IClassCard
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] primaryKey;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] secondaryKey;
    public byte startBlockIndex;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2DesFireCard
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] primaryKey;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] secondaryKey;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] appID;
    public byte fileID;
    public byte encryptionType;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2CardConfig
{
    public byte byteOrder;
    public byte useWiegandFormat;
    public byte dataType;
    public byte useSecondaryKey;
    public uint formatID;
    public BS2MifareCard mifare;
    public BS2IClassCard iclass;
    public BS2DesFireCard desfire;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2DuressCardList
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_CARD_DATA_SIZE)] public byte[] cardID;
    public ushort issueCount;
    public ushort reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2IpConfig
{
    public byte connectionMode;
    public byte useDHCP;
    public ushort port;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ipAddress;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] gateway;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] subnetMask;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2IpConfigExt
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] dnsAddr;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public byte[] restAPIUrl;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AuthOperatorLevel
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_ID_SIZE)] public byte[] userID;
    public byte level;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] reserved;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AuthConfig
{
    public byte useGroupMatching;
    public byte numOperators;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public BS2AuthOperatorLevel[] operators;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AuthConfigExt
{
    public byte useGroupMatching;
    public byte numOperators;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public BS2AuthOperatorLevel[] operators;
    public uint extAuthSchedule;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AuthGroup
{
    public uint id;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AccessGroupLevelCount
{
    public byte numAccessLevels;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AccessGroupLevels
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public uint[] accessLevels;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AccessGroup
{
    public uint id;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
    public BS2AccessGroupLevelCount numOflevelUnion;
    public BS2AccessGroupLevels levelUnion;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2DoorSchedule
{
    public uint doorID;
    public uint scheduleID;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2AccessLevel
{
    public uint id;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
    public byte numDoorSchedules;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public BS2DoorSchedule[] doorSchedules;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2TimePeriod
{
    public ushort startTime;   // minutes from midnight
    public ushort endTime;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2DaySchedule
{
    public byte numPeriods;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public BS2TimePeriod[] periods;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2WeeklySchedule
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)] public BS2DaySchedule[] schedule;
}

[StructLayout(LayoutKind.Sequential)]
public struct CSP_BS2ScheduleUnion
{
    public BS2WeeklySchedule weekly;
}

[StructLayout(LayoutKind.Sequential)]
public struct CSP_BS2Schedule
{
    public uint id;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
    public byte isDaily;
    public byte numHolidaySchedules;
    public CSP_BS2ScheduleUnion scheduleUnion;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2DoorRelay
{
    public uint deviceID;
    public byte port;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2DoorSensor
{
    public uint deviceID;
    public byte port;
    public byte switchType;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Door
{
    public uint doorID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
    public uint entryDeviceID;
    public BS2DoorRelay relay;
    public BS2DoorSensor exitButton;
    public uint autoLockTimeout;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Alarm
{
    public uint deviceID;
    public byte type;
    public byte stopFlag;
    public ushort delay;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2ScheduledLockUnlockZone
{
    public uint zoneID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
    public uint lockScheduleID;
    public uint unlockScheduleID;
    public byte numDoors;
    public byte numBypassGroups;
    public byte numUnlockGroups;
    public byte bidirectionalLock;
    public byte disabled;
    public byte alarmed;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public BS2Alarm[] alarm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public uint[] doorIDs;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2ApbMember
{
    public uint deviceID;
    public byte type;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2TimedAntiPassbackZone
{
    public uint zoneID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_MAX_NAME_LEN)] public byte[] name;
    public byte type;
    public byte numReaders;
    public byte numBypassGroups;
    public byte disabled;
    public byte alarmed;
    public uint resetDuration;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public BS2Alarm[] alarm;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public BS2ApbMember[] readers;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public uint[] bypassGroupIDs;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Rs485SlaveDevice
{
    public uint deviceID;
    public ushort deviceType;
    public byte enableOSDP;
    public byte connected;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Event
{
    public uint id;
    public uint dateTime;
    public uint deviceID;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = BS2Environment.BS2_USER_ID_SIZE)] public byte[] userID;
    public ushort code;
    public byte tnaKey;
    public byte reserved;
}
