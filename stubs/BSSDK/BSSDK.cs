// Stand-in for Suprema's BioStar SDK 1 (the native BS_SDK.dll and its C# class BSSDK), written from
// the calls that ElbeTra makes, not from Suprema's code. It simulates the SDK 1 terminals of the
// devices file (see stubs/Terminals.cs): each keeps its users, time schedules, access groups, clock
// and event log in memory. Results: 0 on success, a named negative code otherwise.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

/// <summary>
/// Keeps each terminal's users, time schedules, access groups, event log and disabled-until time in
/// static dictionaries keyed by the Terminal behind a socket handle, so that state lasts for the
/// whole process and is shared by every handle open on the same terminal. Almost every call goes
/// through On, which looks up the handle's terminal while holding the sockets lock and runs the
/// call's work inside that lock. Headers are stored as the raw bytes they were sent in. A user
/// enrolled with one header format and listed with another gets a blank header of the asked format
/// holding only its ID and finger count. A handle must come from BS_OpenSocket for terminal calls;
/// the LAN search and UDP config reads need one from BS_OpenInternalUDP.
/// </summary>
public class BSSDK
{
    #region result codes
    public const int BS_SUCCESS = 0;
    public const int BS_ERR_LOG_NOT_FOUND = -104;
    public const int BS_ERR_CANNOT_CONNECT = -201;
    public const int BS_ERR_INVALID_HANDLE = -202;
    public const int BS_ERR_DEVICE_NOT_FOUND = -203;
    public const int BS_ERR_INVALID_PARAM = -204;
    public const int BS_ERR_TIMEOUT = -205;
    public const int BS_ERR_DEVICE_DISABLED = -206;
    public const int BS_ERR_FILE_IO = -207;
    public const int BS_ERR_MEMORY_FULL = -208;
    public const int BS_ERR_NOT_FOUND = -306;
    #endregion

    #region device types
    public const int BS_DEVICE_BIOSTATION = 0;
    public const int BS_DEVICE_BIOENTRY_PLUS = 1;
    public const int BS_DEVICE_BIOLITE_N = 2;
    public const int BS_DEVICE_XSTATION = 3;
    public const int BS_DEVICE_BIOSTATION_T2 = 4;
    public const int BS_DEVICE_BIOENTRY_W2 = 5;
    public const int BS_DEVICE_BIOSTATION_XPASS = 6;
    public const int BS_DEVICE_XPASS_SLIM = 7;
    public const int BS_DEVICE_BIOENTRY_W = 8;
    public const int BS_DEVICE_FSTATION = 9;
    #endregion

    #region event types
    public const int BS_EVENT_SCAN_SUCCESS = 0x01;
    public const int BS_EVENT_ENROLL_FAIL_BAD_FINGER = 0x02;
    public const int BS_EVENT_ENROLL_SUCCESS = 0x03;
    public const int BS_EVENT_ENROLL_FAIL = 0x04;
    public const int BS_EVENT_ENROLL_CANCELED = 0x05;
    public const int BS_EVENT_VERIFY_FAIL_BAD_FINGER = 0x06;
    public const int BS_EVENT_VERIFY_SUCCESS = 0x07;
    public const int BS_EVENT_VERIFY_FAIL = 0x08;
    public const int BS_EVENT_VERIFY_CANCELED = 0x09;
    public const int BS_EVENT_VERIFY_FAIL_NO_FINGER = 0x0A;
    public const int BS_EVENT_IDENTIFY_FAIL_BAD_FINGER = 0x0B;
    public const int BS_EVENT_IDENTIFY_SUCCESS = 0x0C;
    public const int BS_EVENT_IDENTIFY_FAIL = 0x0D;
    public const int BS_EVENT_IDENTIFY_CANCELED = 0x0E;
    public const int BS_EVENT_DELETE_FAIL_BAD_FINGER = 0x0F;
    public const int BS_EVENT_DELETE_SUCCESS = 0x10;
    public const int BS_EVENT_DELETE_FAIL = 0x11;
    public const int BS_EVENT_DELETE_ALL = 0x12;
    public const int BS_EVENT_VERIFY_SUCCESS_DURESS = 0x13;
    public const int BS_EVENT_IDENTIFY_SUCCESS_DURESS = 0x14;
    public const int BS_EVENT_TAMPER_ON = 0x15;
    public const int BS_EVENT_TAMPER_OFF = 0x16;
    public const int BS_EVENT_SYSTEM_START = 0x17;
    public const int BS_EVENT_IDENTIFY_NOT_GRANTED = 0x18;
    public const int BS_EVENT_VERIFY_NOT_GRANTED = 0x19;
    public const int BS_EVENT_IDENTIFY_FAIL_LIMIT_COUNT = 0x1A;
    public const int BS_EVENT_IDENTIFY_FAIL_LIMIT_TIME = 0x1B;
    public const int BS_EVENT_IDENTIFY_FAIL_DISABLED_ID = 0x1C;
    public const int BS_EVENT_IDENTIFY_FAIL_EXPIRED_ID = 0x1D;
    public const int BS_EVENT_FAIL_ANTI_PASSBACK = 0x1E;
    public const int BS_EVENT_FAIL_ENTRY_LIMIT_COUNT = 0x1F;
    public const int BS_EVENT_FAIL_ENTRY_LIMIT_TIME = 0x20;
    public const int BS_EVENT_INVALID_AUTH_MODE = 0x21;
    public const int BS_EVENT_INVALID_ACCESS_GROUP = 0x22;
    public const int BS_EVENT_FAIL_ACCESS_GRANTED = 0x23;
    public const int BS_EVENT_DOOR_OPEN = 0x24;
    public const int BS_EVENT_DOOR_CLOSE = 0x25;
    public const int BS_EVENT_DOOR_OPEN1 = 0x26;
    public const int BS_EVENT_DOOR_CLOSE1 = 0x27;
    public const int BS_EVENT_DOOR_FORCED_OPEN = 0x28;
    public const int BS_EVENT_DOOR_FORCED_OPEN1 = 0x29;
    public const int BS_EVENT_DOOR_HELD_OPEN = 0x2A;
    public const int BS_EVENT_DOOR_HELD_OPEN1 = 0x2B;
    public const int BS_EVENT_DOOR_RELOCKED = 0x2C;
    public const int BS_EVENT_DOOR_RELOCKED1 = 0x2D;
    public const int BS_EVENT_DOOR_CLOSED = 0x2E;
    public const int BS_EVENT_TIMEOUT = 0x2F;
    public const int BS_EVENT_INTERNAL_INPUT = 0x30;
    public const int BS_EVENT_INTERNAL_INPUT1 = 0x31;
    public const int BS_EVENT_SECONDARY_INPUT = 0x32;
    public const int BS_EVENT_SECONDARY_INPUT1 = 0x33;
    public const int BS_EVENT_INTERNAL_INPUT_0 = 0x40;
    public const int BS_EVENT_INTERNAL_INPUT_1 = 0x41;
    public const int BS_EVENT_INTERNAL_INPUT_2 = 0x42;
    public const int BS_EVENT_INTERNAL_INPUT_3 = 0x43;
    public const int BS_EVENT_INTERNAL_INPUT_4 = 0x44;
    public const int BS_EVENT_INTERNAL_INPUT_5 = 0x45;
    public const int BS_EVENT_INTERNAL_INPUT_6 = 0x46;
    public const int BS_EVENT_INTERNAL_INPUT_7 = 0x47;
    public const int BS_EVENT_INTERNAL_INPUT_8 = 0x48;
    public const int BS_EVENT_INTERNAL_INPUT_9 = 0x49;
    public const int BS_EVENT_INTERNAL_INPUT_10 = 0x4A;
    public const int BS_EVENT_INTERNAL_INPUT_11 = 0x4B;
    public const int BS_EVENT_INTERNAL_INPUT_12 = 0x4C;
    public const int BS_EVENT_INTERNAL_INPUT_13 = 0x4D;
    public const int BS_EVENT_INTERNAL_INPUT_14 = 0x4E;
    public const int BS_EVENT_INTERNAL_INPUT_15 = 0x4F;
    public const int BS_EVENT_LOCKED = 0x50;
    public const int BS_EVENT_UNLOCKED = 0x51;
    public const int BS_EVENT_SET_TIME = 0x52;
    public const int BS_EVENT_CONNECTED = 0x53;
    public const int BS_EVENT_DISCONNECTED = 0x54;
    public const int BS_EVENT_SERVER_CONNECTED = 0x55;
    public const int BS_EVENT_SERVER_DISCONNECTED = 0x56;
    public const int BS_EVENT_LINK_CONNECTED = 0x57;
    public const int BS_EVENT_LINK_DISCONNECTED = 0x58;
    public const int BS_EVENT_IP_INITIALIZED = 0x59;
    public const int BS_EVENT_DHCP_INITIALIZED = 0x5A;
    public const int BS_EVENT_DHCP_SUCCEED = 0x5B;
    #endregion

    #region structures
    // Structs with char[] fields are CharSet.Unicode: Mono reads Ansi char arrays back as blanks.
    private const int FACE_TYPES = 5, FACES_PER_TYPE = 25, MAX_READERS = 32;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BEUserHdr
    {
        public int version;
        public uint userID;
        public int startTime;
        public int expiryTime;
        public uint cardID;
        public byte cardCustomID;
        public byte commandCardFlag;
        public byte cardFlag;
        public byte cardVersion;
        public ushort adminLevel;
        public ushort securityLevel;
        public uint accessGroupMask;
        public ushort numOfFinger;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public ushort[] fingerChecksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] isDuress;
        public int disabled;
        public int opMode;
        public int dualMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public char[] password;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] reserved;
    }

    /// <summary>BEUserHdr whose first reserved byte flags a duress card: same size, same stride.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BEUserHdr_DuressCard
    {
        public int version;
        public uint userID;
        public int startTime;
        public int expiryTime;
        public uint cardID;
        public byte cardCustomID;
        public byte commandCardFlag;
        public byte cardFlag;
        public byte cardVersion;
        public ushort adminLevel;
        public ushort securityLevel;
        public uint accessGroupMask;
        public ushort numOfFinger;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public ushort[] fingerChecksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] isDuress;
        public int disabled;
        public int opMode;
        public int dualMode;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public char[] password;
        public byte duressCard;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)] public byte[] reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BSUserHdrEx
    {
        public uint ID;
        public ushort reserved1;
        public ushort adminLevel;
        public ushort securityLevel;
        public ushort statusMask;
        public uint accessGroupMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public char[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] department;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public char[] password;
        public ushort numOfFinger;
        public ushort duressMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public ushort[] checksum;
        public ushort authMode;
        public ushort authLimitCount;
        public ushort reserved;
        public ushort timedAntiPassback;
        public uint cardID;
        public byte bypassCard;
        public byte disabled;
        public byte reserved2;
        public byte reserved3;
        public uint expireDateTime;
        public int customID;
        public int version;
        public uint startDateTime;
    }

    /// <summary>BSUserHdrEx whose reserved2 byte flags a duress card: same size, same stride.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BSUserHdrEx_DuressCard
    {
        public uint ID;
        public ushort reserved1;
        public ushort adminLevel;
        public ushort securityLevel;
        public ushort statusMask;
        public uint accessGroupMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public char[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] department;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public char[] password;
        public ushort numOfFinger;
        public ushort duressMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public ushort[] checksum;
        public ushort authMode;
        public ushort authLimitCount;
        public ushort reserved;
        public ushort timedAntiPassback;
        public uint cardID;
        public byte bypassCard;
        public byte disabled;
        public byte duressCard;
        public byte reserved3;
        public uint expireDateTime;
        public int customID;
        public int version;
        public uint startDateTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct XSUserHdr
    {
        public uint ID;
        public ushort headerVersion;
        public ushort adminLevel;
        public ushort securityLevel;
        public ushort statusMask;
        public uint accessGroupMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public ushort[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public ushort[] department;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] password;
        public ushort numOfFinger;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public byte[] duress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public byte[] fingerType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] reserved1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public uint[] fingerChecksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES)] public uint[] faceChecksum;
        public ushort authMode;
        public byte bypassCard;
        public byte disabled;
        public uint cardID;
        public uint customID;
        public uint startDateTime;
        public uint expireDateTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public uint[] reserved2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BS2UserHdr
    {
        public uint ID;
        public ushort headerVersion;
        public ushort adminLevel;
        public ushort securityLevel;
        public ushort statusMask;
        public uint accessGroupMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public ushort[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public ushort[] department;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public ushort[] password;
        public ushort numOfFinger;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public byte[] duress;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public byte[] fingerType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] reserved1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public uint[] fingerChecksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES)] public uint[] faceChecksum;
        public ushort authMode;
        public byte bypassCard;
        public byte disabled;
        public uint cardID;
        public uint customID;
        public uint startDateTime;
        public uint expireDateTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)] public uint[] reserved2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FSUserHdrEx
    {
        public uint ID;
        public ushort headerVersion;
        public ushort adminLevel;
        public ushort securityLevel;
        public ushort statusMask;
        public uint accessGroupMask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 96)] public byte[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] password;
        public ushort authMode;
        public byte bypassCard;
        public byte disabled;
        public uint cardID;
        public uint customID;
        public uint startDateTime;
        public uint expireDateTime;
        public int numOfFaceType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES)] public int[] numOfFace;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES)] public int[] numOfUpdatedFace;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES * FACES_PER_TYPE)] public int[] faceLen;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES * FACES_PER_TYPE)] public uint[] faceChecksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACE_TYPES)] public uint[] faceStillcutLen;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FSUserTemplateHdr
    {
        public int numOfFace;
        public int numOfUpdatedFace;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FACES_PER_TYPE)] public int[] faceLen;
        public uint imageSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSLogRecord
    {
        public byte eventType;
        public byte subEvent;
        public ushort tnaEvent;
        public int eventTime;
        public uint userID;
        public uint reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSLogRecordEx
    {
        public byte eventType;
        public byte subEvent;
        public ushort tnaEvent;
        public int eventTime;
        public uint userID;
        public uint deviceID;
        public ushort imageSlot;
        public ushort reserved1;
        public int reserved2;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSImageLogHdr
    {
        public int eventTime;
        public int eventType;
        public uint imageSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSTimeCodeElemEx
    {
        public ushort startTime;
        public ushort endTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSTimeCodeEx
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)] public BSTimeCodeElemEx[] codeElement;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BSTimeScheduleEx
    {
        public int scheduleID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] name;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public int[] holiday;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)] public BSTimeCodeEx[] timeCode;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BSAccessGroupEx
    {
        public int groupID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public char[] name;
        public int numOfReader;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_READERS)] public uint[] readerID;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_READERS)] public int[] scheduleID;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BEConfigData
    {
        public uint ipAddr;
        public uint gateway;
        public uint subnetMask;
        public int port;
        public int useDHCP;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 60)] public byte[] reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BEConfigDataBLN
    {
        public uint ipAddr;
        public uint gateway;
        public uint subnetMask;
        public int port;
        public int useDHCP;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 92)] public byte[] reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BSIPConfig
    {
        public int lanType;
        public int useDHCP;
        public int port;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] ipAddr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] gateway;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] subnetMask;
    }
    #endregion

    #region the simulated terminals
    private const int TEMPLATE_SIZE = 384, MAX_SCHEDULES = 128, LOGS_PER_READ = 8192;

    private class User
    {
        public uint ID;
        public int Fingers;
        public int Faces;
        public Type Format;     // the header struct it was enrolled with
        public byte[] Header;   // that header as written
        public byte[] Templates;
    }

    private class LogEntry
    {
        public byte Type;
        public int Time;
        public uint User;
        public byte[] Image;
    }

    private static readonly Dictionary<Terminal, SortedDictionary<uint, User>> users = new Dictionary<Terminal, SortedDictionary<uint, User>>();
    private static readonly Dictionary<Terminal, SortedDictionary<int, byte[]>> schedules = new Dictionary<Terminal, SortedDictionary<int, byte[]>>();
    private static readonly Dictionary<Terminal, SortedDictionary<int, byte[]>> groups = new Dictionary<Terminal, SortedDictionary<int, byte[]>>();
    private static readonly Dictionary<Terminal, List<LogEntry>> logs = new Dictionary<Terminal, List<LogEntry>>();
    private static readonly Dictionary<Terminal, DateTime> disabledUntil = new Dictionary<Terminal, DateTime>();
    private static readonly Dictionary<int, Terminal> sockets = new Dictionary<int, Terminal>();
    private static readonly Dictionary<int, int> readCursor = new Dictionary<int, int>();
    private static readonly HashSet<int> udpSockets = new HashSet<int>();
    private static int lastHandle = 0;

    private static T State<T>(Dictionary<Terminal, T> all, Terminal t) where T : new()
    {
        if (!all.ContainsKey(t))
            all[t] = new T();
        return all[t];
    }

    private static int TypeOf(Terminal t)
    {
        return (int)typeof(BSSDK).GetField(t.Type).GetValue(null);
    }

    // The SDK 1 clock: seconds from 1970 of the terminal's local time.
    private static int Clock(Terminal t)
    {
        return (int)(DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds + t.ClockOffset;
    }

    private static void Log(Terminal t, int type, uint user, byte[] image = null)
    {
        State(logs, t).Add(new LogEntry { Type = (byte)type, Time = Clock(t), User = user, Image = image });
    }

    // Runs a call on the terminal behind a socket handle, or answers BS_ERR_INVALID_HANDLE.
    private static int On(int handle, Func<Terminal, int> call)
    {
        lock (sockets)
        {
            Terminal t;
            if (!sockets.TryGetValue(handle, out t))
                return BS_ERR_INVALID_HANDLE;
            return call(t);
        }
    }

    private static Terminal ByAddress(uint addr, uint id)
    {
        return Terminal.OfSdk(1).FirstOrDefault(t => t.DeviceID == id && (uint)BitConverter.ToInt32(System.Net.IPAddress.Parse(t.Ip).GetAddressBytes(), 0) == addr);
    }

    private static byte[] ToBytes(IntPtr p, int size)
    {
        byte[] b = new byte[size];
        Marshal.Copy(p, b, 0, size);
        return b;
    }

    private static T FromBytes<T>(byte[] b)
    {
        GCHandle pin = GCHandle.Alloc(b, GCHandleType.Pinned);
        try { return (T)Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(T)); }
        finally { pin.Free(); }
    }

    private static void Write(object value, IntPtr p)
    {
        Marshal.StructureToPtr(value, p, false);
    }

    // Stores users sent as an array of header structs of one format, with their finger templates.
    private static int Enroll(int handle, int numOfUser, IntPtr headers, Type format, string idField, byte[] templates)
    {
        return On(handle, t =>
        {
            int size = Marshal.SizeOf(format), offset = 0;
            for (int i = 0; i < numOfUser; i++)
            {
                byte[] header = ToBytes(new IntPtr(headers.ToInt64() + i * size), size);
                uint id = (uint)Marshal.ReadInt32(headers, i * size + (int)Marshal.OffsetOf(format, idField));
                int fingers = Marshal.ReadInt16(headers, i * size + (int)Marshal.OffsetOf(format, "numOfFinger"));
                int length = templates == null ? 0 : Math.Min(fingers * 2 * TEMPLATE_SIZE, templates.Length - offset);
                byte[] own = new byte[Math.Max(length, 0)];
                if (length > 0)
                    Buffer.BlockCopy(templates, offset, own, 0, length);
                offset += own.Length;
                State(users, t)[id] = new User { ID = id, Fingers = fingers, Format = format, Header = header, Templates = own };
                Log(t, BS_EVENT_ENROLL_SUCCESS, id);
            }
            return BS_SUCCESS;
        });
    }

    // Writes every user of the terminal as header structs of the format asked for: the header as it was
    // enrolled where the formats agree, else a header of that format with the user's ID and finger count.
    private static int AllUsers(int handle, IntPtr buffer, ref int numOfUser, Type format, string idField)
    {
        int count = 0;
        int result = On(handle, t =>
        {
            int size = Marshal.SizeOf(format);
            foreach (User u in State(users, t).Values)
            {
                IntPtr p = new IntPtr(buffer.ToInt64() + count * size);
                byte[] header = u.Format == format ? u.Header : new byte[size];
                Marshal.Copy(header, 0, p, size);
                if (u.Format != format)
                {
                    Marshal.WriteInt32(p, (int)Marshal.OffsetOf(format, idField), (int)u.ID);
                    if (format.GetField("numOfFinger") != null)
                        Marshal.WriteInt16(p, (int)Marshal.OffsetOf(format, "numOfFinger"), (short)u.Fingers);
                }
                count++;
            }
            return count == 0 ? BS_ERR_NOT_FOUND : BS_SUCCESS;
        });
        numOfUser = count;
        return result;
    }

    /// <summary>
    /// The SDK waits at the reader until its timeout. This stub answers at once: it takes whatever
    /// the terminal has set to present, or logs and returns BS_ERR_TIMEOUT when nothing is set.
    /// </summary>
    private static int Scan(int handle, Func<Terminal, byte[]> presented, Action<Terminal, byte[]> take)
    {
        return On(handle, t =>
        {
            DateTime until;
            if (disabledUntil.TryGetValue(t, out until) && until > DateTime.Now)
                return BS_ERR_DEVICE_DISABLED;
            byte[] data = presented(t);
            if (data == null)
            {
                Log(t, BS_EVENT_TIMEOUT, 0);
                return BS_ERR_TIMEOUT;
            }
            take(t, data);
            return BS_SUCCESS;
        });
    }

    private static int ReadLogs(int handle, int startTime, int endTime, ref int logCount, IntPtr buffer, bool extended, bool next)
    {
        int filled = 0;
        int result = On(handle, t =>
        {
            List<LogEntry> found = State(logs, t).Where(e => e.Time >= startTime && (endTime == 0 || e.Time <= endTime)).ToList();
            int from = next && readCursor.ContainsKey(handle) ? readCursor[handle] : 0;
            int size = Marshal.SizeOf(extended ? typeof(BSLogRecordEx) : typeof(BSLogRecord));
            foreach (LogEntry e in found.Skip(from).Take(LOGS_PER_READ))
            {
                IntPtr p = new IntPtr(buffer.ToInt64() + filled * size);
                if (extended)
                    Write(new BSLogRecordEx { eventType = e.Type, eventTime = e.Time, userID = e.User, deviceID = t.DeviceID }, p);
                else
                    Write(new BSLogRecord { eventType = e.Type, eventTime = e.Time, userID = e.User }, p);
                filled++;
            }
            readCursor[handle] = from + filled;
            return BS_SUCCESS;
        });
        logCount = filled;
        return result;
    }

    private static int DeleteLogs(int handle, int count, ref int deletedCount, bool imagesOnly)
    {
        int deleted = 0;
        int result = On(handle, t =>
        {
            List<LogEntry> log = State(logs, t);
            List<LogEntry> chosen = log.Where(e => !imagesOnly || e.Image != null).ToList();
            if (count > 0)
                chosen = chosen.Take(count).ToList();
            if (chosen.Count == 0)
                return BS_ERR_LOG_NOT_FOUND;
            foreach (LogEntry e in chosen)
            {
                if (imagesOnly) e.Image = null;
                else log.Remove(e);
            }
            deleted = chosen.Count;
            return BS_SUCCESS;
        });
        deletedCount = deleted;
        return result;
    }

    private static int AddRecord(int handle, IntPtr data, Type format, Dictionary<Terminal, SortedDictionary<int, byte[]>> all)
    {
        return On(handle, t =>
        {
            SortedDictionary<int, byte[]> records = State(all, t);
            int id = Marshal.ReadInt32(data);   // scheduleID / groupID lead their structs
            if (!records.ContainsKey(id) && records.Count >= MAX_SCHEDULES)
                return BS_ERR_MEMORY_FULL;
            records[id] = ToBytes(data, Marshal.SizeOf(format));
            return BS_SUCCESS;
        });
    }

    private static int AllRecords(int handle, ref int count, IntPtr buffer, Dictionary<Terminal, SortedDictionary<int, byte[]>> all)
    {
        int n = 0;
        int result = On(handle, t =>
        {
            foreach (byte[] record in State(all, t).Values)
            {
                Marshal.Copy(record, 0, new IntPtr(buffer.ToInt64() + n * record.Length), record.Length);
                n++;
            }
            return BS_SUCCESS;
        });
        count = n;
        return result;
    }
    #endregion

    #region SDK functions
    public static int BS_InitSDK()
    {
        try
        {
            Terminal.OfSdk(1).Count();
            return BS_SUCCESS;
        }
        catch (IOException) { return BS_ERR_FILE_IO; }
    }

    public static int BS_OpenInternalUDP(ref int handle)
    {
        lock (sockets)
        {
            handle = ++lastHandle;
            udpSockets.Add(handle);
        }
        return BS_SUCCESS;
    }

    public static int BS_CloseInternalUDP(int handle)
    {
        lock (sockets)
            return udpSockets.Remove(handle) ? BS_SUCCESS : BS_ERR_INVALID_HANDLE;
    }

    /// <summary>
    /// The SDK finds devices by broadcasting on the LAN. This stub sends nothing and lists the
    /// configured SDK 1 terminals, up to the length of deviceIDs, so deviceTypes and deviceAddrs
    /// must be at least that long.
    /// </summary>
    public static int BS_SearchDeviceInLAN(int handle, ref int numOfDevice, uint[] deviceIDs, int[] deviceTypes, uint[] deviceAddrs)
    {
        lock (sockets)
            if (!udpSockets.Contains(handle))
                return BS_ERR_INVALID_HANDLE;
        int n = 0;
        foreach (Terminal t in Terminal.OfSdk(1).Take(deviceIDs.Length))
        {
            deviceIDs[n] = t.DeviceID;
            deviceTypes[n] = TypeOf(t);
            deviceAddrs[n] = (uint)BitConverter.ToInt32(System.Net.IPAddress.Parse(t.Ip).GetAddressBytes(), 0);
            n++;
        }
        numOfDevice = n;
        return BS_SUCCESS;
    }

    /// <summary>
    /// The SDK opens a network connection to the device here. This stub makes no connection: it
    /// only binds a new handle to the configured terminal with that address and port, and an
    /// unknown one fails at once with BS_ERR_CANNOT_CONNECT.
    /// </summary>
    public static int BS_OpenSocket(string ipAddr, int port, ref int handle)
    {
        Terminal t = Terminal.Find(1, ipAddr, port);
        if (t == null)
            return BS_ERR_CANNOT_CONNECT;
        lock (sockets)
        {
            handle = ++lastHandle;
            sockets[handle] = t;
        }
        return BS_SUCCESS;
    }

    public static int BS_CloseSocket(int handle)
    {
        lock (sockets)
            return sockets.Remove(handle) ? BS_SUCCESS : BS_ERR_INVALID_HANDLE;
    }

    public static int BS_GetDeviceID(int handle, ref int deviceID, ref int deviceType)
    {
        int id = 0, type = 0;
        int result = On(handle, t => { id = (int)t.DeviceID; type = TypeOf(t); return BS_SUCCESS; });
        deviceID = id;
        deviceType = type;
        return result;
    }

    public static int BS_GetBiostationID(int handle, ref int deviceID)
    {
        int id = 0;
        int result = On(handle, t => { id = (int)t.DeviceID; return BS_SUCCESS; });
        deviceID = id;
        return result;
    }

    // Names the terminal that the next calls on this handle address: it must be the one behind it.
    public static int BS_SetDeviceID(int handle, uint deviceID, int deviceType)
    {
        lock (sockets)
            if (udpSockets.Contains(handle))
                return Terminal.OfSdk(1).Any(t => t.DeviceID == deviceID) ? BS_SUCCESS : BS_ERR_DEVICE_NOT_FOUND;
        return On(handle, t => t.DeviceID == deviceID ? BS_SUCCESS : BS_ERR_DEVICE_NOT_FOUND);
    }

    public static int BS_SetBiostationID(int handle, int biostationID)
    {
        return On(handle, t => t.DeviceID == (uint)biostationID ? BS_SUCCESS : BS_ERR_DEVICE_NOT_FOUND);
    }

    public static int BS_CheckSystemStatus(int handle)
    {
        return On(handle, t => BS_SUCCESS);
    }

    public static int BS_ReadConfigUDP(int handle, uint ipAddr, uint deviceID, int configType, ref int size, IntPtr data)
    {
        lock (sockets)
            if (!udpSockets.Contains(handle))
                return BS_ERR_INVALID_HANDLE;
        Terminal t = ByAddress(ipAddr, deviceID);
        if (t == null)
            return BS_ERR_DEVICE_NOT_FOUND;
        uint ip = (uint)BitConverter.ToInt32(System.Net.IPAddress.Parse(t.Ip).GetAddressBytes(), 0);
        uint mask = (uint)BitConverter.ToInt32(new byte[] { 255, 0, 0, 0 }, 0);
        int type = TypeOf(t);
        object config;
        if (type == BS_DEVICE_BIOLITE_N)
            config = new BEConfigDataBLN { ipAddr = ip, subnetMask = mask, gateway = ip, port = t.Port, reserved = new byte[92] };
        else if (type == BS_DEVICE_BIOENTRY_PLUS || type == BS_DEVICE_BIOSTATION_XPASS || type == BS_DEVICE_XPASS_SLIM || type == BS_DEVICE_BIOENTRY_W)
            config = new BEConfigData { ipAddr = ip, subnetMask = mask, gateway = ip, port = t.Port, reserved = new byte[60] };
        else
        {
            Func<string, byte[]> text = s => { byte[] b = new byte[16]; System.Text.Encoding.ASCII.GetBytes(s).CopyTo(b, 0); return b; };
            config = new BSIPConfig { port = t.Port, ipAddr = text(t.Ip), gateway = text(t.Ip), subnetMask = text("255.0.0.0") };
        }
        Write(config, data);
        size = Marshal.SizeOf(config);
        return BS_SUCCESS;
    }

    public static int BS_GetUserDBInfo(int handle, ref int numOfUser, ref int numOfTemplate)
    {
        int n = 0, templates = 0;
        int result = On(handle, t =>
        {
            n = State(users, t).Count;
            templates = State(users, t).Values.Sum(u => u.Fingers * 2);
            return BS_SUCCESS;
        });
        numOfUser = n;
        numOfTemplate = templates;
        return result;
    }

    public static int BS_GetUserFaceInfo(int handle, ref int numOfUser, ref int numOfFaceTemplate)
    {
        int n = 0, faces = 0;
        int result = On(handle, t =>
        {
            n = State(users, t).Values.Count(u => u.Faces > 0);
            faces = State(users, t).Values.Sum(u => u.Faces);
            return BS_SUCCESS;
        });
        numOfUser = n;
        numOfFaceTemplate = faces;
        return result;
    }

    public static int BS_EnrollMultipleUserBEPlus(int handle, int numOfUser, IntPtr userHdr, byte[] templateData)
    {
        return Enroll(handle, numOfUser, userHdr, typeof(BEUserHdr), "userID", templateData);
    }

    public static int BS_EnrollMultipleUserEx(int handle, int numOfUser, IntPtr userHdr, byte[] templateData)
    {
        return Enroll(handle, numOfUser, userHdr, typeof(BSUserHdrEx), "ID", templateData);
    }

    public static int BS_EnrollMultipleUserXStation(int handle, int numOfUser, IntPtr userHdr)
    {
        return Enroll(handle, numOfUser, userHdr, typeof(XSUserHdr), "ID", null);
    }

    public static int BS_EnrollMultipleUserBioStation2(int handle, int numOfUser, IntPtr userHdr, byte[] templateData)
    {
        return Enroll(handle, numOfUser, userHdr, typeof(BS2UserHdr), "ID", templateData);
    }

    public static int BS_EnrollUserFStationEx(int handle, IntPtr userHdr, byte[] stillcutData, byte[] faceTemplate)
    {
        // stillcutData is ignored here, so no still cut is kept with the user, while the SDK sends
        // it to the device along with the face templates.
        return On(handle, t =>
        {
            byte[] header = ToBytes(userHdr, Marshal.SizeOf(typeof(FSUserHdrEx)));
            FSUserHdrEx h = FromBytes<FSUserHdrEx>(header);
            int length = Math.Min(h.faceLen.Sum(), faceTemplate.Length);
            byte[] own = new byte[length];
            Buffer.BlockCopy(faceTemplate, 0, own, 0, length);
            State(users, t)[h.ID] = new User { ID = h.ID, Faces = h.numOfFace.Sum(), Format = typeof(FSUserHdrEx), Header = header, Templates = own };
            Log(t, BS_EVENT_ENROLL_SUCCESS, h.ID);
            return BS_SUCCESS;
        });
    }

    public static int BS_GetAllUserInfoBEPlus(int handle, IntPtr userHdr, ref int numOfUser)
    {
        return AllUsers(handle, userHdr, ref numOfUser, typeof(BEUserHdr), "userID");
    }

    public static int BS_GetAllUserInfoEx(int handle, IntPtr userHdr, ref int numOfUser)
    {
        return AllUsers(handle, userHdr, ref numOfUser, typeof(BSUserHdrEx), "ID");
    }

    public static int BS_GetAllUserInfoXStation(int handle, IntPtr userHdr, ref int numOfUser)
    {
        return AllUsers(handle, userHdr, ref numOfUser, typeof(XSUserHdr), "ID");
    }

    public static int BS_GetAllUserInfoBioStation2(int handle, IntPtr userHdr, ref int numOfUser)
    {
        return AllUsers(handle, userHdr, ref numOfUser, typeof(BS2UserHdr), "ID");
    }

    public static int BS_GetAllUserInfoFStationEx(int handle, IntPtr userHdr, ref int numOfUser)
    {
        return AllUsers(handle, userHdr, ref numOfUser, typeof(FSUserHdrEx), "ID");
    }

    public static int BS_DeleteUser(int handle, uint userID)
    {
        return On(handle, t =>
        {
            if (!State(users, t).Remove(userID))
                return BS_ERR_NOT_FOUND;
            Log(t, BS_EVENT_DELETE_SUCCESS, userID);
            return BS_SUCCESS;
        });
    }

    public static int BS_DeleteAllUser(int handle)
    {
        return On(handle, t =>
        {
            State(users, t).Clear();
            Log(t, BS_EVENT_DELETE_ALL, 0);
            return BS_SUCCESS;
        });
    }

    public static int BS_EncryptSHA256(byte[] input, int length, byte[] output)
    {
        using (SHA256 sha = SHA256.Create())
            sha.ComputeHash(input, 0, length).CopyTo(output, 0);
        return BS_SUCCESS;
    }

    public static int BS_ReadCardIDEx(int handle, ref uint cardID, ref int customID)
    {
        uint card = 0;
        int result = Scan(handle, t => t.Card == null ? null : new byte[0], (t, none) =>
        {
            card = uint.Parse(t.Card, System.Globalization.NumberStyles.HexNumber);
            Log(t, BS_EVENT_SCAN_SUCCESS, 0);
        });
        cardID = card;
        // Always 0 in this stub, where the SDK reports the custom ID read with the card.
        customID = 0;
        return result;
    }

    public static int BS_ScanTemplate(int handle, byte[] templateData)
    {
        return Scan(handle, t => t.Finger, (t, finger) =>
        {
            Array.Clear(templateData, 0, templateData.Length);
            Buffer.BlockCopy(finger, 0, templateData, 0, Math.Min(finger.Length, templateData.Length));
            Log(t, BS_EVENT_SCAN_SUCCESS, 0);
        });
    }

    // The face presented: its data as one face template, with no still cut.
    public static int BS_ScanFaceTemplate(int handle, IntPtr templateHdr, byte[] stillcutData, byte[] templateData)
    {
        return Scan(handle, t => t.Face, (t, face) =>
        {
            int length = Math.Min(face.Length, templateData.Length);
            Buffer.BlockCopy(face, 0, templateData, 0, length);
            var h = new FSUserTemplateHdr { numOfFace = 1, faceLen = new int[FACES_PER_TYPE] };
            h.faceLen[0] = length;
            Write(h, templateHdr);
            Log(t, BS_EVENT_SCAN_SUCCESS, 0, face);
        });
    }

    public static int BS_GetTime(int handle, ref int timeVal)
    {
        int now = 0;
        int result = On(handle, t => { now = Clock(t); return BS_SUCCESS; });
        timeVal = now;
        return result;
    }

    public static int BS_SetTime(int handle, int timeVal)
    {
        return On(handle, t =>
        {
            t.ClockOffset += timeVal - Clock(t);
            Log(t, BS_EVENT_SET_TIME, 0);
            return BS_SUCCESS;
        });
    }

    /// <summary>
    /// This stub only logs a locked or unlocked event carrying the door number; no relay or door is
    /// driven, unlike the SDK call on a real terminal.
    /// </summary>
    public static int BS_DoorControl(int handle, int door, bool open)
    {
        return On(handle, t =>
        {
            if (door != 0 && door != 1)
                return BS_ERR_INVALID_PARAM;
            Log(t, open ? BS_EVENT_UNLOCKED : BS_EVENT_LOCKED, (uint)door);
            return BS_SUCCESS;
        });
    }

    /// <summary>
    /// Only the Scan-based calls check this. A disabled terminal in this stub still answers every
    /// other call, and a timeout of 0 or less leaves it enabled.
    /// </summary>
    public static int BS_Disable(int handle, int timeout)
    {
        return On(handle, t => { disabledUntil[t] = DateTime.Now.AddSeconds(timeout); return BS_SUCCESS; });
    }

    public static int BS_Enable(int handle)
    {
        return On(handle, t => { disabledUntil.Remove(t); return BS_SUCCESS; });
    }

    public static int BS_Reset(int handle)
    {
        // The SDK restarts the device. This stub only logs a system start record and keeps users,
        // schedules, groups, logs, clock offset and any disabled state as they were.
        return On(handle, t => { Log(t, BS_EVENT_SYSTEM_START, 0); return BS_SUCCESS; });
    }

    // Takes a firmware file and restarts the terminal.
    public static int BS_UpgradeEx(int handle, string upgradeFile)
    {
        return On(handle, t =>
        {
            // No firmware reaches any device in this stub, unlike the SDK, which transfers the
            // file to the terminal. Any existing non-empty file passes unread, and only a system
            // start record is logged.
            if (!File.Exists(upgradeFile) || new FileInfo(upgradeFile).Length == 0)
                return BS_ERR_FILE_IO;
            Log(t, BS_EVENT_SYSTEM_START, 0);
            return BS_SUCCESS;
        });
    }

    public static int BS_GetLogCount(int handle, ref int numOfLog)
    {
        int n = 0;
        int result = On(handle, t => { n = State(logs, t).Count; return BS_SUCCESS; });
        numOfLog = n;
        return result;
    }

    /// <summary>
    /// Records come back with subEvent, tnaEvent and reserved always 0 in this stub, where the SDK
    /// returns what the device logged. Only type, time and user are filled, plus deviceID in the Ex
    /// forms.
    /// </summary>
    public static int BS_ReadLog(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
    {
        return ReadLogs(handle, startTime, endTime, ref numOfLog, logRecord, false, false);
    }

    public static int BS_ReadNextLog(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
    {
        return ReadLogs(handle, startTime, endTime, ref numOfLog, logRecord, false, true);
    }

    public static int BS_ReadLogEx(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
    {
        return ReadLogs(handle, startTime, endTime, ref numOfLog, logRecord, true, false);
    }

    public static int BS_ReadNextLogEx(int handle, int startTime, int endTime, ref int numOfLog, IntPtr logRecord)
    {
        return ReadLogs(handle, startTime, endTime, ref numOfLog, logRecord, true, true);
    }

    // The image kept with the log record of that time and type: a BSImageLogHdr, then the image.
    public static int BS_ReadSpecificImageLog(int handle, int eventTime, int eventType, ref int size, byte[] imageLog)
    {
        int filled = 0;
        int result = On(handle, t =>
        {
            LogEntry e = State(logs, t).FirstOrDefault(l => l.Time == eventTime && l.Type == eventType && l.Image != null);
            if (e == null)
                return BS_ERR_LOG_NOT_FOUND;
            int headerSize = Marshal.SizeOf(typeof(BSImageLogHdr));
            int length = Math.Min(e.Image.Length, imageLog.Length - headerSize);
            GCHandle pin = GCHandle.Alloc(imageLog, GCHandleType.Pinned);
            Write(new BSImageLogHdr { eventTime = e.Time, eventType = e.Type, imageSize = (uint)length }, pin.AddrOfPinnedObject());
            pin.Free();
            Buffer.BlockCopy(e.Image, 0, imageLog, headerSize, length);
            filled = headerSize + length;
            return BS_SUCCESS;
        });
        size = filled;
        return result;
    }

    public static int BS_DeleteAllLog(int handle, int numOfLog, ref int deletedCount)
    {
        return DeleteLogs(handle, numOfLog, ref deletedCount, false);
    }

    public static int BS_DeleteLog(int handle, int numOfLog, ref int deletedCount)
    {
        return DeleteLogs(handle, numOfLog, ref deletedCount, false);
    }

    public static int BS_DeleteAllImageLog(int handle, int numOfLog, ref int deletedCount)
    {
        return DeleteLogs(handle, numOfLog, ref deletedCount, true);
    }

    public static int BS_AddTimeScheduleEx(int handle, IntPtr schedule)
    {
        return AddRecord(handle, schedule, typeof(BSTimeScheduleEx), schedules);
    }

    public static int BS_GetAllTimeScheduleEx(int handle, ref int numOfSchedule, IntPtr schedule)
    {
        return AllRecords(handle, ref numOfSchedule, schedule, schedules);
    }

    public static int BS_DeleteTimeScheduleEx(int handle, int scheduleID)
    {
        return On(handle, t => State(schedules, t).Remove(scheduleID) ? BS_SUCCESS : BS_ERR_NOT_FOUND);
    }

    public static int BS_DeleteAllTimeScheduleEx(int handle)
    {
        return On(handle, t => { State(schedules, t).Clear(); return BS_SUCCESS; });
    }

    public static int BS_AddAccessGroupEx(int handle, IntPtr group)
    {
        return AddRecord(handle, group, typeof(BSAccessGroupEx), groups);
    }

    public static int BS_GetAllAccessGroupEx(int handle, ref int numOfGroup, IntPtr group)
    {
        return AllRecords(handle, ref numOfGroup, group, groups);
    }

    public static int BS_DeleteAllAccessGroupEx(int handle)
    {
        return On(handle, t => { State(groups, t).Clear(); return BS_SUCCESS; });
    }
    #endregion
}
