// Stand-in for Suprema's BioStar 2 SDK (the native BS_SDK_V2.dll and the API and Util classes of its C#
// wrapper), written from the calls that EvreRio makes, not from Suprema's code. It simulates the SDK 2
// terminals of the devices file (see stubs/Terminals.cs); an RS-485 slave answers through its master.
// Each terminal keeps what the program writes to it in memory; reads answer from that state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

internal partial class Terminal
{
    public readonly SortedDictionary<string, API.StoredUser> Users = new SortedDictionary<string, API.StoredUser>();
    public readonly SortedDictionary<uint, CSP_BS2Schedule> Schedules = new SortedDictionary<uint, CSP_BS2Schedule>();
    public readonly SortedDictionary<uint, byte[]> AccessLevels = new SortedDictionary<uint, byte[]>();
    public readonly SortedDictionary<uint, byte[]> AccessGroups = new SortedDictionary<uint, byte[]>();
    public readonly SortedDictionary<uint, byte[]> Doors = new SortedDictionary<uint, byte[]>();
    public readonly SortedDictionary<uint, byte[]> LockUnlockZones = new SortedDictionary<uint, byte[]>();
    public readonly SortedDictionary<uint, byte[]> TimedApbZones = new SortedDictionary<uint, byte[]>();
    public readonly SortedDictionary<uint, byte[]> AuthGroups = new SortedDictionary<uint, byte[]>();
    public readonly List<BS2AuthOperatorLevel> Operators = new List<BS2AuthOperatorLevel>();
    public readonly List<byte[]> DuressCards = new List<byte[]>();
    public readonly List<BS2Event> Events = new List<BS2Event>();
    public byte UseGroupMatching;
    public byte EnableOSDP;
    public byte[] CardConfig;
    public byte[] SmartCard;      // the smart card last written on the reader, read back by a scan
    public byte[] IpConfigExt;
    public bool Locked;
}

public static class API
{
    public delegate void OnReadyToScan(uint deviceID, uint sequence);
    public delegate int IsAcceptableUserID(string userID);

    public static readonly Dictionary<BS2DeviceTypeEnum, string> productNameDictionary = new Dictionary<BS2DeviceTypeEnum, string>
    {
        { BS2DeviceTypeEnum.FINGER_TERMINAL, "Finger Terminal" },
        { BS2DeviceTypeEnum.FINGER_KEYPAD_TERMINAL, "Finger Keypad Terminal" },
        { BS2DeviceTypeEnum.IO_MODULE, "I/O Module" },
        { BS2DeviceTypeEnum.FACE_TERMINAL, "Face Terminal" },
        { BS2DeviceTypeEnum.VISUAL_FACE_TERMINAL, "Visual Face Terminal" },
    };

    // What each type of terminal can do: its readers, firmware and smart card reader model.
    private class Model
    {
        public bool Finger, Face, FaceEx, Card, Pin, UserName, AuthConfigExt;
        public byte[] Firmware;
        public BS2CardModelEnum CardModel;
    }

    private static readonly Dictionary<BS2DeviceTypeEnum, Model> models = new Dictionary<BS2DeviceTypeEnum, Model>
    {
        { BS2DeviceTypeEnum.FINGER_TERMINAL, new Model { Finger = true, Card = true, Firmware = new byte[] { 1, 3, 2 }, CardModel = BS2CardModelEnum.OMPW } },
        { BS2DeviceTypeEnum.FINGER_KEYPAD_TERMINAL, new Model { Finger = true, Card = true, Pin = true, UserName = true, Firmware = new byte[] { 1, 8, 1 }, CardModel = BS2CardModelEnum.ODPW } },
        { BS2DeviceTypeEnum.IO_MODULE, new Model { Firmware = new byte[] { 1, 0, 0 } } },
        { BS2DeviceTypeEnum.FACE_TERMINAL, new Model { Face = true, Card = true, Pin = true, UserName = true, Firmware = new byte[] { 1, 1, 0 } } },
        { BS2DeviceTypeEnum.VISUAL_FACE_TERMINAL, new Model { FaceEx = true, Card = true, Pin = true, UserName = true, AuthConfigExt = true, Firmware = new byte[] { 1, 1, 0 }, CardModel = BS2CardModelEnum.OIPW } },
    };

    private const uint FACE_EX_SUPPORTED = 0x40000;
    private const byte CSN_CARD = 1, QR_CARD = 6, FACE_TEMPLATES_PER_SCAN = 25;
    private const int OK = (int)BS2ErrorCode.BS_SDK_SUCCESS;

    public class StoredUser
    {
        public BS2UserFaceExBlob Blob;   // its pointers cleared: the objects are kept below
        public List<byte[]> Cards = new List<byte[]>(), Fingers = new List<byte[]>(), Faces = new List<byte[]>();
        public bool FacesEx;
    }

    private static readonly object sync = new object();
    private static readonly HashSet<uint> connected = new HashSet<uint>();
    private static readonly HashSet<IntPtr> allocated = new HashSet<IntPtr>();
    private static List<uint> found = new List<uint>();
    private static uint lastEventId;
    private static IntPtr version;

    #region the simulated terminals
    private static Model ModelOf(Terminal t)
    {
        return models[TypeOf(t)];
    }

    private static BS2DeviceTypeEnum TypeOf(Terminal t)
    {
        return (BS2DeviceTypeEnum)Enum.Parse(typeof(BS2DeviceTypeEnum), t.Type);
    }

    // The SDK 2 clock: seconds from 1970 of the terminal's local time.
    private static uint Clock(Terminal t)
    {
        return (uint)((DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds + t.ClockOffset);
    }

    private static void Log(Terminal t, BS2EventCodeEnum code, string userID = "")
    {
        byte[] id = new byte[BS2Environment.BS2_USER_ID_SIZE];
        Encoding.ASCII.GetBytes(userID).CopyTo(id, 0);
        t.Events.Add(new BS2Event { id = ++lastEventId, dateTime = Clock(t), deviceID = t.DeviceID, userID = id, code = (ushort)code });
    }

    private static Terminal Find(uint deviceID)
    {
        return Terminal.OfSdk(2).FirstOrDefault(t => t.DeviceID == deviceID);
    }

    // Runs a call on a terminal reached through a connection: its own, or its master's for a slave.
    private static int On(IntPtr context, uint deviceID, Func<Terminal, BS2ErrorCode> call)
    {
        lock (sync)
        {
            if (context == IntPtr.Zero)
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
            Terminal t = Find(deviceID);
            if (t == null)
                return (int)BS2ErrorCode.BS_SDK_ERROR_CANNOT_FIND_DEVICE;
            if (!connected.Contains(t.Master != 0 ? t.Master : t.DeviceID))
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_CONNECTED;
            return (int)call(t);
        }
    }

    private static int Scan(IntPtr context, uint deviceID, Func<Model, bool> reader, Func<Terminal, byte[]> presented, OnReadyToScan cb, Action<Terminal, byte[]> take)
    {
        return On(context, deviceID, t =>
        {
            if (!reader(ModelOf(t)))
                return BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
            if (t.Locked)
                return BS2ErrorCode.BS_SDK_ERROR_DEVICE_LOCKED;
            if (cb != null)
                cb(deviceID, 0);
            byte[] data = presented(t);
            if (data == null)
            {
                Log(t, BS2EventCodeEnum.SCAN_TIMEOUT);
                return BS2ErrorCode.BS_SDK_ERROR_TIMEOUT;
            }
            take(t, data);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    private static IntPtr Allocate(byte[] data)
    {
        IntPtr p = Marshal.AllocHGlobal(Math.Max(data.Length, 1));
        Marshal.Copy(data, 0, p, data.Length);
        allocated.Add(p);
        return p;
    }

    private static IntPtr Allocate(IEnumerable<byte[]> records, out uint count)
    {
        List<byte[]> all = records.ToList();
        count = (uint)all.Count;
        return all.Count == 0 ? IntPtr.Zero : Allocate(all.SelectMany(r => r).ToArray());
    }

    private static List<byte[]> Read(IntPtr p, uint count, int size)
    {
        var records = new List<byte[]>();
        for (int i = 0; i < count; i++)
        {
            byte[] record = new byte[size];
            Marshal.Copy(new IntPtr(p.ToInt64() + i * size), record, 0, size);
            records.Add(record);
        }
        return records;
    }

    private static List<byte[]> Read<T>(IntPtr p, uint count)
    {
        return Read(p, count, Marshal.SizeOf(typeof(T)));
    }

    private static string Text(byte[] bytes)
    {
        return Encoding.ASCII.GetString(bytes).TrimEnd('\0');
    }

    private static byte[] Bytes(string text, int size)
    {
        byte[] b = new byte[size];
        Encoding.ASCII.GetBytes(text).CopyTo(b, 0);
        return b;
    }

    // Stores records by the id that leads each of them (uint at offset 0).
    private static BS2ErrorCode Store(SortedDictionary<uint, byte[]> store, IntPtr p, uint count, int size)
    {
        foreach (byte[] record in Read(p, count, size))
            store[BitConverter.ToUInt32(record, 0)] = record;
        return BS2ErrorCode.BS_SDK_SUCCESS;
    }

    private static int Select(IntPtr context, uint deviceID, Func<Terminal, SortedDictionary<uint, byte[]>> store, IntPtr ids, uint numIDs, out IntPtr records, out uint count)
    {
        IntPtr p = IntPtr.Zero;
        uint n = 0;
        int result = On(context, deviceID, t =>
        {
            var wanted = new HashSet<uint>(Read(ids, numIDs, 4).Select(b => BitConverter.ToUInt32(b, 0)));
            p = Allocate(store(t).Where(r => wanted.Contains(r.Key)).Select(r => r.Value), out n);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        records = p;
        count = n;
        return result;
    }

    private static int All(IntPtr context, uint deviceID, Func<Terminal, IEnumerable<byte[]>> records, out IntPtr p, out uint count)
    {
        IntPtr all = IntPtr.Zero;
        uint n = 0;
        int result = On(context, deviceID, t => { all = Allocate(records(t), out n); return BS2ErrorCode.BS_SDK_SUCCESS; });
        p = all;
        count = n;
        return result;
    }

    private static BS2UserFaceExBlob Copy(BS2UserFaceExBlob blob)
    {
        return Util.ConvertTo<BS2UserFaceExBlob>(Util.StructToBytes(ref blob));
    }

    private static BS2ErrorCode UserInfos(Terminal t, IntPtr userIDs, uint count, BS2UserFaceExBlob[] blobs)
    {
        List<string> ids = Read(userIDs, count, BS2Environment.BS2_USER_ID_SIZE).Select(Text).ToList();
        if (ids.Any(id => !t.Users.ContainsKey(id)))
            return BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND;
        for (int i = 0; i < ids.Count; i++)
        {
            StoredUser u = t.Users[ids[i]];
            BS2UserFaceExBlob blob = Copy(u.Blob);
            uint n;
            blob.cardObjs = Allocate(u.Cards, out n);
            blob.fingerObjs = Allocate(u.Fingers, out n);
            if (u.FacesEx)
                blob.faceExObjs = Allocate(u.Faces, out n);
            else
                blob.faceObjs = Allocate(u.Faces, out n);
            blobs[i] = blob;
        }
        return BS2ErrorCode.BS_SDK_SUCCESS;
    }

    private static BS2AuthConfig AuthConfigOf(Terminal t)
    {
        BS2AuthConfig config = Util.AllocateStructure<BS2AuthConfig>();
        config.useGroupMatching = t.UseGroupMatching;
        config.numOperators = (byte)Math.Min(t.Operators.Count, 10);
        for (int i = 0; i < config.numOperators; i++)
            config.operators[i] = t.Operators[i];
        return config;
    }

    private static void SetAuthConfigOf(Terminal t, byte useGroupMatching, byte numOperators, BS2AuthOperatorLevel[] operators)
    {
        t.UseGroupMatching = useGroupMatching;
        t.Operators.Clear();
        t.Operators.AddRange(operators.Take(numOperators));
    }

    private static ushort Crc16Ccitt(byte[] data, ushort crc)
    {
        foreach (byte b in data)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
    #endregion

    #region context, search and connection
    public static IntPtr BS2_AllocateContext()
    {
        // In this stub the context is one byte of unmanaged memory that acts only as a non-zero
        // handle. The SDK's context holds the SDK's own state.
        return Marshal.AllocHGlobal(1);
    }

    public static int BS2_Initialize(IntPtr context)
    {
        if (context == IntPtr.Zero)
            return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
        try
        {
            // Here, initialising only checks that the devices file can be read and starts nothing
            // else.
            Terminal.OfSdk(2).Count();
            return OK;
        }
        catch (System.IO.IOException)
        {
            return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
        }
    }

    public static void BS2_ReleaseContext(IntPtr context)
    {
        Marshal.FreeHGlobal(context);
    }

    public static IntPtr BS2_Version()
    {
        if (version == IntPtr.Zero)
            version = Marshal.StringToHGlobalAnsi("BioStar 2 SDK stand-in " + typeof(API).Assembly.GetName().Version);
        return version;
    }

    public static void BS2_ReleaseObject(IntPtr obj)
    {
        lock (sync)
            if (allocated.Remove(obj))
                Marshal.FreeHGlobal(obj);
    }

    public static int BS2_SearchDevices(IntPtr context)
    {
        lock (sync)
            found = Terminal.OfSdk(2).Where(t => t.Master == 0).Select(t => t.DeviceID).ToList();
        return context == IntPtr.Zero ? (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED : OK;
    }

    // Searches through the host interface of that address: the terminals of its subnet (255.0.0.0).
    public static int BS2_SearchDevicesEx(IntPtr context, IntPtr hostAddress)
    {
        System.Net.IPAddress host;
        if (!System.Net.IPAddress.TryParse(Marshal.PtrToStringAnsi(hostAddress), out host))
            return (int)BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM;
        lock (sync)
            found = Terminal.OfSdk(2).Where(t => t.Master == 0 && System.Net.IPAddress.Parse(t.Ip).GetAddressBytes()[0] == host.GetAddressBytes()[0])
                .Select(t => t.DeviceID).ToList();
        return context == IntPtr.Zero ? (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED : OK;
    }

    public static int BS2_GetDevices(IntPtr context, out IntPtr deviceListObj, out uint numDevice)
    {
        lock (sync)
            deviceListObj = Allocate(found.Select(BitConverter.GetBytes), out numDevice);
        return OK;
    }

    public static int BS2_GetDeviceInfo(IntPtr context, uint deviceID, out BS2SimpleDeviceInfo deviceInfo)
    {
        deviceInfo = new BS2SimpleDeviceInfo();
        Terminal t;
        lock (sync)
            t = Find(deviceID);
        if (t == null)
            return (int)BS2ErrorCode.BS_SDK_ERROR_CANNOT_FIND_DEVICE;
        Model m = ModelOf(t);
        deviceInfo.id = t.DeviceID;
        deviceInfo.type = (ushort)TypeOf(t);
        deviceInfo.port = (ushort)t.Port;
        deviceInfo.ipv4Address = t.Master != 0 ? 0 : (uint)BitConverter.ToInt32(System.Net.IPAddress.Parse(t.Ip).GetAddressBytes(), 0);
        deviceInfo.userNameSupported = Convert.ToByte(m.UserName);
        deviceInfo.pinSupported = Convert.ToByte(m.Pin);
        deviceInfo.cardSupported = Convert.ToByte(m.Card);
        deviceInfo.fingerSupported = Convert.ToByte(m.Finger);
        deviceInfo.faceSupported = Convert.ToByte(m.Face);
        return OK;
    }

    public static int BS2_GetDeviceInfoEx(IntPtr context, uint deviceID, out BS2SimpleDeviceInfo deviceInfo, out BS2SimpleDeviceInfoEx deviceInfoEx)
    {
        int result = BS2_GetDeviceInfo(context, deviceID, out deviceInfo);
        deviceInfoEx = new BS2SimpleDeviceInfoEx();
        if (result == OK && ModelOf(Find(deviceID)).FaceEx)
            deviceInfoEx.supported = FACE_EX_SUPPORTED;
        return result;
    }

    public static int BS2_GetFactoryConfig(IntPtr context, uint deviceID, out BS2FactoryConfig config)
    {
        BS2FactoryConfig c = Util.AllocateStructure<BS2FactoryConfig>();
        int result = On(context, deviceID, t =>
        {
            Model m = ModelOf(t);
            c.deviceID = t.DeviceID;
            c.modelName = Bytes(productNameDictionary[TypeOf(t)] + " " + m.CardModel, 32);
            c.firmwareVer = new BS2Version { major = m.Firmware[0], minor = m.Firmware[1], ext = m.Firmware[2] };
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        config = c;
        return result;
    }

    public static int BS2_ConnectDeviceViaIP(IntPtr context, IntPtr deviceAddress, ushort devicePort, out uint deviceID)
    {
        deviceID = 0;
        if (context == IntPtr.Zero)
            return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
        Terminal t = Terminal.Find(2, Marshal.PtrToStringAnsi(deviceAddress), devicePort);
        if (t == null)
            return (int)BS2ErrorCode.BS_SDK_ERROR_CANNOT_CONNECT;
        lock (sync)
            connected.Add(t.DeviceID);
        deviceID = t.DeviceID;
        return OK;
    }

    public static int BS2_DisconnectDevice(IntPtr context, uint deviceID)
    {
        lock (sync)
            return connected.Remove(deviceID) ? OK : (int)BS2ErrorCode.BS_SDK_ERROR_NOT_CONNECTED;
    }

    public static int BS2_GetSlaveDevice(IntPtr context, uint deviceID, out IntPtr slaveDeviceObj, out uint slaveDeviceCount)
    {
        return All(context, deviceID, t => Terminal.OfSdk(2).Where(s => s.Master == t.DeviceID).Select(s =>
        {
            var slave = new BS2Rs485SlaveDevice { deviceID = s.DeviceID, deviceType = (ushort)TypeOf(s), enableOSDP = s.EnableOSDP, connected = 1 };
            return Util.StructToBytes(ref slave);
        }), out slaveDeviceObj, out slaveDeviceCount);
    }

    public static int BS2_SetSlaveDevice(IntPtr context, uint deviceID, IntPtr slaveDeviceObj, uint slaveDeviceCount)
    {
        return On(context, deviceID, t =>
        {
            List<BS2Rs485SlaveDevice> slaves = Read<BS2Rs485SlaveDevice>(slaveDeviceObj, slaveDeviceCount).Select(Util.ConvertTo<BS2Rs485SlaveDevice>).ToList();
            if (slaves.Any(s => Find(s.deviceID) == null || Find(s.deviceID).Master != t.DeviceID))
                return BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM;
            foreach (BS2Rs485SlaveDevice s in slaves)
                Find(s.deviceID).EnableOSDP = s.enableOSDP;
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_LockDevice(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Locked = true; Log(t, BS2EventCodeEnum.DEVICE_LOCKED); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_UnlockDevice(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Locked = false; Log(t, BS2EventCodeEnum.DEVICE_UNLOCKED); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_GetDeviceTime(IntPtr context, uint deviceID, out uint gmtTime)
    {
        uint now = 0;
        int result = On(context, deviceID, t => { now = Clock(t); return BS2ErrorCode.BS_SDK_SUCCESS; });
        gmtTime = now;
        return result;
    }

    public static int BS2_SetDeviceTime(IntPtr context, uint deviceID, uint gmtTime)
    {
        return On(context, deviceID, t =>
        {
            t.ClockOffset += (int)(gmtTime - Clock(t));
            Log(t, BS2EventCodeEnum.TIME_SET);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_GetIPConfig(IntPtr context, uint deviceID, out BS2IpConfig config)
    {
        BS2IpConfig c = Util.AllocateStructure<BS2IpConfig>();
        int result = On(context, deviceID, t =>
        {
            if (t.Master != 0)
                return BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
            c.port = (ushort)t.Port;
            c.ipAddress = Bytes(t.Ip, 16);
            c.gateway = Bytes(t.Ip, 16);
            c.subnetMask = Bytes("255.0.0.0", 16);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        config = c;
        return result;
    }

    public static int BS2_GetIPConfigExt(IntPtr context, uint deviceID, out BS2IpConfigExt config)
    {
        BS2IpConfigExt c = Util.AllocateStructure<BS2IpConfigExt>();
        int result = On(context, deviceID, t =>
        {
            if (t.IpConfigExt != null)
                c = Util.ConvertTo<BS2IpConfigExt>(t.IpConfigExt);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        config = c;
        return result;
    }

    public static int BS2_SetIPConfigExt(IntPtr context, uint deviceID, ref BS2IpConfigExt config)
    {
        byte[] c = Util.StructToBytes(ref config);
        return On(context, deviceID, t => { t.IpConfigExt = c; return BS2ErrorCode.BS_SDK_SUCCESS; });
    }
    #endregion

    #region users
    public static int BS2_GetUserList(IntPtr context, uint deviceID, out IntPtr outUidObjs, out uint outNumUids, IsAcceptableUserID cbIsAcceptableUserID)
    {
        return All(context, deviceID, t => t.Users.Keys.Where(id => cbIsAcceptableUserID == null || cbIsAcceptableUserID(id) != 0)
            .Select(id => Bytes(id, BS2Environment.BS2_USER_ID_SIZE)), out outUidObjs, out outNumUids);
    }

    public static int BS2_GetUserInfosFaceEx(IntPtr context, uint deviceID, IntPtr uids, uint uidCount, BS2UserFaceExBlob[] userBlob)
    {
        return On(context, deviceID, t => UserInfos(t, uids, uidCount, userBlob));
    }

    public static int BS2_GetUserDatasFaceEx(IntPtr context, uint deviceID, IntPtr uids, uint uidCount, BS2UserFaceExBlob[] userBlob, uint userMask)
    {
        // userMask is ignored here: every part of each user comes back, as in
        // BS2_GetUserInfosFaceEx, where the SDK returns only the parts the mask selects.
        return On(context, deviceID, t => UserInfos(t, uids, uidCount, userBlob));
    }

    // Stores the users with their cards, fingerprints and faces; a card that another user holds refuses them all.
    public static int BS2_EnrollUserFaceEx(IntPtr context, uint deviceID, BS2UserFaceExBlob[] userBlobs, uint userCount, byte overwrite)
    {
        return On(context, deviceID, t =>
        {
            var users = new List<StoredUser>();
            for (int i = 0; i < userCount; i++)
            {
                BS2UserFaceExBlob b = userBlobs[i];
                var u = new StoredUser { Blob = Copy(b), FacesEx = b.faceExObjs != IntPtr.Zero };
                u.Blob.cardObjs = u.Blob.fingerObjs = u.Blob.faceObjs = u.Blob.faceExObjs = IntPtr.Zero;
                if (b.cardObjs != IntPtr.Zero)
                    u.Cards = Read<BS2CSNCard>(b.cardObjs, b.user.numCards);
                if (b.fingerObjs != IntPtr.Zero)
                    u.Fingers = Read<BS2Fingerprint>(b.fingerObjs, b.user.numFingers);
                if (u.FacesEx)
                    u.Faces = Read<BS2FaceExWarped>(b.faceExObjs, b.user.numFaces);
                else if (b.faceObjs != IntPtr.Zero)
                    u.Faces = Read<BS2Face>(b.faceObjs, b.user.numFaces);
                users.Add(u);
            }
            foreach (StoredUser u in users)
            {
                string id = Text(u.Blob.user.userID);
                var others = t.Users.Where(o => o.Key != id).Select(o => o.Value).Concat(users.Where(o => o != u && Text(o.Blob.user.userID) != id));
                if (u.Cards.Any(c => others.Any(o => o.Cards.Any(oc => oc.SequenceEqual(c)))))
                    return BS2ErrorCode.BS_SDK_ERROR_DUPLICATE_CARD;
            }
            foreach (StoredUser u in users)
            {
                string id = Text(u.Blob.user.userID);
                if (overwrite == 0 && t.Users.ContainsKey(id))
                    continue;
                t.Users[id] = u;
                Log(t, BS2EventCodeEnum.USER_ENROLL_SUCCESS, id);
            }
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_RemoveUser(IntPtr context, uint deviceID, IntPtr uids, uint uidCount)
    {
        return On(context, deviceID, t =>
        {
            foreach (string id in Read(uids, uidCount, BS2Environment.BS2_USER_ID_SIZE).Select(Text))
                if (t.Users.Remove(id))
                    Log(t, BS2EventCodeEnum.USER_DELETE_SUCCESS, id);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_RemoveAllUser(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Users.Clear(); Log(t, BS2EventCodeEnum.USER_DELETE_ALL_SUCCESS); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_MakePinCode(IntPtr context, IntPtr plainText, IntPtr cipherText)
    {
        using (SHA256 sha = SHA256.Create())
            Marshal.Copy(sha.ComputeHash(Encoding.ASCII.GetBytes(Marshal.PtrToStringAnsi(plainText))), 0, cipherText, BS2Environment.BS2_PIN_HASH_SIZE);
        return OK;
    }
    #endregion

    #region scans, cards and faces
    public static int BS2_ScanCard(IntPtr context, uint deviceID, out BS2Card card, OnReadyToScan cbReadyToScan)
    {
        BS2Card c = Util.AllocateStructure<BS2Card>();
        int result = Scan(context, deviceID, m => m.Card, t => t.SmartCard ?? (t.Card == null ? null : new byte[0]), cbReadyToScan, (t, smartCard) =>
        {
            if (smartCard.Length > 0)
            {
                c.isSmartCard = 1;
                smartCard.CopyTo(c.cardUnion, 0);
            }
            else
            {
                // The card number's bytes in reverse order, ending the data.
                var csn = new BS2CSNCard { type = CSN_CARD, size = BS2Environment.BS2_CARD_DATA_SIZE, data = new byte[BS2Environment.BS2_CARD_DATA_SIZE] };
                for (int i = 0; i < t.Card.Length / 2; i++)
                    csn.data[BS2Environment.BS2_CARD_DATA_SIZE - 1 - i] = Convert.ToByte(t.Card.Substring(2 * i, 2), 16);
                Util.StructToBytes(ref csn).CopyTo(c.cardUnion, 0);
            }
            Log(t, BS2EventCodeEnum.CARD_SCAN_SUCCESS);
        });
        card = c;
        return result;
    }

    public static int BS2_WriteQRCode(IntPtr qrText, ref BS2CSNCard card)
    {
        byte[] text = Encoding.ASCII.GetBytes(Marshal.PtrToStringAnsi(qrText));
        if (text.Length == 0 || text.Length > BS2Environment.BS2_CARD_DATA_SIZE)
            return (int)BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM;
        card.type = QR_CARD;
        card.size = (byte)text.Length;
        card.data = new byte[BS2Environment.BS2_CARD_DATA_SIZE];
        text.CopyTo(card.data, 0);
        return OK;
    }

    public static int BS2_GetCardModel(IntPtr modelName, out ushort cardModel)
    {
        BS2CardModelEnum model;
        bool known = Enum.TryParse(Marshal.PtrToStringAnsi(modelName).Split(' ').Last(), out model);
        cardModel = (ushort)model;
        return known ? OK : (int)BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
    }

    public static int BS2_SetCardConfig(IntPtr context, uint deviceID, ref BS2CardConfig config)
    {
        byte[] c = Util.StructToBytes(ref config);
        return On(context, deviceID, t => { t.CardConfig = c; return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    // Writing and erasing take a smart card reader that has its card configuration.
    private static BS2ErrorCode OnSmartCard(Terminal t, byte[] card, BS2EventCodeEnum code)
    {
        if (ModelOf(t).CardModel == BS2CardModelEnum.NONE)
            return BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
        if (t.CardConfig == null)
            return BS2ErrorCode.BS_SDK_ERROR_CARD_CONFIG_MISSING;
        t.SmartCard = card;
        Log(t, code);
        return BS2ErrorCode.BS_SDK_SUCCESS;
    }

    public static int BS2_WriteCard(IntPtr context, uint deviceID, ref BS2SmartCardData smartCard)
    {
        byte[] card = Util.StructToBytes(ref smartCard);
        return On(context, deviceID, t => OnSmartCard(t, card, BS2EventCodeEnum.CARD_WRITTEN));
    }

    public static int BS2_EraseCard(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => OnSmartCard(t, null, BS2EventCodeEnum.CARD_ERASED));
    }

    public static int BS2_ComputeCRC16CCITT(IntPtr data, uint dataLen, ref ushort crc)
    {
        byte[] bytes = new byte[dataLen];
        Marshal.Copy(data, bytes, 0, (int)dataLen);
        crc = Crc16Ccitt(bytes, crc);
        return OK;
    }

    // The finger presented, as template templateIndex of the two the fingerprint holds.
    public static int BS2_ScanFingerprintEx(IntPtr context, uint deviceID, ref BS2Fingerprint finger, uint templateIndex, uint timeout, byte templateFormat, out uint outquality, OnReadyToScan cbReadyToScan)
    {
        BS2Fingerprint f = finger;
        uint quality = 0;
        // The timeout and templateFormat arguments are ignored in this stub. Quality is the
        // percentage of non-zero template bytes, so 15 non-zero bytes in 100 give 15, which is
        // below 20 and returns CAPTURE_LOW_QUALITY.
        int result = Scan(context, deviceID, m => m.Finger, t => t.Finger, cbReadyToScan, (t, template) =>
        {
            int size = BS2Environment.BS2_TEMPLATE_SIZE;
            Array.Clear(f.data, (int)templateIndex * size, size);
            Buffer.BlockCopy(template, 0, f.data, (int)templateIndex * size, Math.Min(size, template.Length));
            quality = (uint)(100 * template.Count(b => b != 0) / Math.Max(template.Length, 1));
            Log(t, BS2EventCodeEnum.FINGER_SCAN_SUCCESS);
        });
        finger = f;
        outquality = quality;
        if (result == OK && quality < 20)
            return (int)BS2ErrorCode.BS_SDK_ERROR_CAPTURE_LOW_QUALITY;
        return result;
    }

    public static int BS2_VerifyFingerprint(IntPtr context, uint deviceID, ref BS2Fingerprint finger)
    {
        BS2Fingerprint f = finger;
        return On(context, deviceID, t =>
        {
            int size = BS2Environment.BS2_TEMPLATE_SIZE;
            // This stub verifies by byte-for-byte equality of the fingerprint's two templates. The
            // SDK matches them biometrically, so near but unequal scans fail here.
            return f.data.Take(size).SequenceEqual(f.data.Skip(size).Take(size)) ? BS2ErrorCode.BS_SDK_SUCCESS : BS2ErrorCode.BS_SDK_ERROR_NOT_SAME_FINGERPRINT;
        });
    }

    public static int BS2_GetFaceConfig(IntPtr context, uint deviceID, out BS2FaceConfig config)
    {
        // This stub gives securityLevel 2 and enrollThreshold 4 whatever the terminal holds, where
        // the SDK reads the terminal's face configuration. These values are set even when the call
        // fails.
        config = new BS2FaceConfig { securityLevel = 2, enrollThreshold = 4 };
        return On(context, deviceID, t => ModelOf(t).Face || ModelOf(t).FaceEx ? BS2ErrorCode.BS_SDK_SUCCESS : BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
    }

    // The face presented: its data as the templates of one face, with no image.
    public static int BS2_ScanFace(IntPtr context, uint deviceID, BS2Face[] face, byte enrollmentThreshold, OnReadyToScan cbReadyToScan)
    {
        // enrollmentThreshold is ignored here, and every scan reports 25 templates.
        return Scan(context, deviceID, m => m.Face, t => t.Face, cbReadyToScan, (t, data) =>
        {
            face[0] = Util.AllocateStructure<BS2Face>();
            face[0].numOfTemplate = FACE_TEMPLATES_PER_SCAN;
            Buffer.BlockCopy(data, 0, face[0].templateData, 0, Math.Min(data.Length, face[0].templateData.Length));
            Log(t, BS2EventCodeEnum.FACE_SCAN_SUCCESS);
        });
    }

    // The face presented: its data as a colour template and, when long enough, an infrared one.
    public static int BS2_ScanFaceEx(IntPtr context, uint deviceID, BS2FaceExWarped[] face, byte quality, OnReadyToScan cbReadyToScan)
    {
        // The quality argument is ignored in this stub.
        return Scan(context, deviceID, m => m.FaceEx, t => t.Face, cbReadyToScan, (t, data) =>
        {
            face[0] = Util.AllocateStructure<BS2FaceExWarped>();
            int size = BS2Environment.BS2_FACE_TEMPLATE_EX_SIZE;
            face[0].numOfTemplate = (byte)(data.Length >= 2 * size ? 2 : 1);
            for (int i = 0; i < face[0].numOfTemplate; i++)
            {
                face[0].templateEx[i].isIR = (byte)i;
                Buffer.BlockCopy(data, i * size, face[0].templateEx[i].data, 0, Math.Min(size, data.Length - i * size));
            }
            Log(t, BS2EventCodeEnum.FACE_SCAN_SUCCESS);
        });
    }

    // A visual face terminal takes an image of at most 40960 bytes as it is.
    public static int BS2_GetNormalizedImageFaceEx(IntPtr context, uint deviceID, IntPtr imageData, uint imageLen, IntPtr outImageData, out uint outImageLen)
    {
        outImageLen = 0;
        if (imageLen == 0 || imageLen > 40960)
            return (int)BS2ErrorCode.BS_SDK_ERROR_INVALID_PARAM;
        byte[] image = new byte[imageLen];
        Marshal.Copy(imageData, image, 0, image.Length);
        int result = On(context, deviceID, t => ModelOf(t).FaceEx ? BS2ErrorCode.BS_SDK_SUCCESS : BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED);
        if (result == OK)
        {
            Marshal.Copy(image, 0, outImageData, image.Length);
            outImageLen = imageLen;
        }
        return result;
    }

    // The template of an image: its SHA-256 digest, chained over the template's length.
    public static int BS2_ExtractTemplateFaceEx(IntPtr context, uint deviceID, IntPtr imageData, uint imageLen, byte isWarped, out BS2TemplateEx templateEx)
    {
        BS2TemplateEx template = Util.AllocateStructure<BS2TemplateEx>();
        byte[] image = new byte[imageLen];
        Marshal.Copy(imageData, image, 0, image.Length);
        int result = On(context, deviceID, t =>
        {
            if (!ModelOf(t).FaceEx)
                return BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
            using (SHA256 sha = SHA256.Create())
                for (int offset = 0; offset < template.data.Length; offset += 32)
                {
                    image = sha.ComputeHash(image);
                    Buffer.BlockCopy(image, 0, template.data, offset, Math.Min(32, template.data.Length - offset));
                }
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        templateEx = template;
        return result;
    }

    public static int BS2_GetAllDuressCardList(IntPtr context, uint deviceID, out IntPtr cardListObj, out uint numCards)
    {
        return All(context, deviceID, t => t.DuressCards, out cardListObj, out numCards);
    }

    public static int BS2_SetDuressCardList(IntPtr context, uint deviceID, IntPtr cardList, uint numCards)
    {
        return On(context, deviceID, t =>
        {
            t.DuressCards.Clear();
            t.DuressCards.AddRange(Read<BS2DuressCardList>(cardList, numCards));
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_RemoveAllDuressCardList(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.DuressCards.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }
    #endregion

    #region schedules, levels, groups, doors and zones
    public static BS2ErrorCode CSP_BS2_SetAccessSchedule(IntPtr context, uint deviceID, CSP_BS2Schedule[] schedules, uint scheduleCount)
    {
        return (BS2ErrorCode)On(context, deviceID, t =>
        {
            foreach (CSP_BS2Schedule s in schedules.Take((int)scheduleCount))
            {
                CSP_BS2Schedule copy = s;
                t.Schedules[s.id] = Util.ConvertTo<CSP_BS2Schedule>(Util.StructToBytes(ref copy));
            }
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static BS2ErrorCode CSP_BS2_GetAllAccessSchedule(IntPtr context, uint deviceID, out CSP_BS2Schedule[] schedules, out uint scheduleCount)
    {
        CSP_BS2Schedule[] all = new CSP_BS2Schedule[0];
        BS2ErrorCode result = (BS2ErrorCode)On(context, deviceID, t =>
        {
            all = t.Schedules.Values.Select(s => Util.ConvertTo<CSP_BS2Schedule>(Util.StructToBytes(ref s))).ToArray();
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        schedules = all;
        scheduleCount = (uint)all.Length;
        return result;
    }

    public static BS2ErrorCode CSP_BS2_RemoveAccessSchedule(IntPtr context, uint deviceID, uint[] scheduleIDs, uint scheduleIDCount)
    {
        return (BS2ErrorCode)On(context, deviceID, t =>
        {
            foreach (uint id in scheduleIDs.Take((int)scheduleIDCount))
                t.Schedules.Remove(id);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_GetAllAccessSchedule(IntPtr context, uint deviceID, out IntPtr scheduleObjs, out uint numSchedule)
    {
        return All(context, deviceID, t => t.Schedules.Values.Select(s => Util.StructToBytes(ref s)), out scheduleObjs, out numSchedule);
    }

    public static int BS2_RemoveAllAccessSchedule(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Schedules.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_SetAccessLevel(IntPtr context, uint deviceID, IntPtr accessLevels, uint accessLevelCount)
    {
        return On(context, deviceID, t => Store(t.AccessLevels, accessLevels, accessLevelCount, Marshal.SizeOf(typeof(BS2AccessLevel))));
    }

    public static int BS2_GetAccessLevel(IntPtr context, uint deviceID, IntPtr accessLevelIDs, uint accessLevelIDCount, out IntPtr accessLevelObjs, out uint numAccessLevel)
    {
        return Select(context, deviceID, t => t.AccessLevels, accessLevelIDs, accessLevelIDCount, out accessLevelObjs, out numAccessLevel);
    }

    public static int BS2_GetAllAccessLevel(IntPtr context, uint deviceID, out IntPtr accessLevelObjs, out uint numAccessLevel)
    {
        return All(context, deviceID, t => t.AccessLevels.Values, out accessLevelObjs, out numAccessLevel);
    }

    public static int BS2_RemoveAllAccessLevel(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.AccessLevels.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_SetAccessGroup(IntPtr context, uint deviceID, IntPtr accessGroups, uint accessGroupCount)
    {
        return On(context, deviceID, t => Store(t.AccessGroups, accessGroups, accessGroupCount, Marshal.SizeOf(typeof(BS2AccessGroup))));
    }

    public static int BS2_GetAllAccessGroup(IntPtr context, uint deviceID, out IntPtr accessGroupObjs, out uint numAccessGroup)
    {
        return All(context, deviceID, t => t.AccessGroups.Values, out accessGroupObjs, out numAccessGroup);
    }

    public static int BS2_RemoveAllAccessGroup(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.AccessGroups.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_SetDoor(IntPtr context, uint deviceID, IntPtr doors, uint doorCount)
    {
        return On(context, deviceID, t => Store(t.Doors, doors, doorCount, Marshal.SizeOf(typeof(BS2Door))));
    }

    public static int BS2_GetDoor(IntPtr context, uint deviceID, IntPtr doorIDs, uint doorIDCount, out IntPtr doorObjs, out uint numDoor)
    {
        return Select(context, deviceID, t => t.Doors, doorIDs, doorIDCount, out doorObjs, out numDoor);
    }

    public static int BS2_RemoveAllDoor(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Doors.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    private static int DoorControl(IntPtr context, uint deviceID, IntPtr doorIDs, uint doorIDCount, BS2EventCodeEnum code)
    {
        return On(context, deviceID, t =>
        {
            // This stub drives no relay: the flag is ignored, and each door id is only logged,
            // written into the event's user id field. Any id that is not a stored door refuses the
            // whole call before anything is logged.
            List<uint> doors = Read(doorIDs, doorIDCount, 4).Select(b => BitConverter.ToUInt32(b, 0)).ToList();
            if (doors.Any(d => !t.Doors.ContainsKey(d)))
                return BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND;
            foreach (uint door in doors)
                Log(t, code, door.ToString());
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_UnlockDoor(IntPtr context, uint deviceID, byte flag, IntPtr doorIDs, uint doorIDCount)
    {
        return DoorControl(context, deviceID, doorIDs, doorIDCount, BS2EventCodeEnum.DOOR_UNLOCKED);
    }

    public static int BS2_LockDoor(IntPtr context, uint deviceID, byte flag, IntPtr doorIDs, uint doorIDCount)
    {
        return DoorControl(context, deviceID, doorIDs, doorIDCount, BS2EventCodeEnum.DOOR_LOCKED);
    }

    public static int BS2_SetScheduledLockUnlockZone(IntPtr context, uint deviceID, IntPtr zones, uint zoneCount)
    {
        return On(context, deviceID, t => Store(t.LockUnlockZones, zones, zoneCount, Marshal.SizeOf(typeof(BS2ScheduledLockUnlockZone))));
    }

    public static int BS2_GetScheduledLockUnlockZone(IntPtr context, uint deviceID, IntPtr zoneIDs, uint zoneIDCount, out IntPtr zoneObjs, out uint numZone)
    {
        return Select(context, deviceID, t => t.LockUnlockZones, zoneIDs, zoneIDCount, out zoneObjs, out numZone);
    }

    public static int BS2_RemoveAllScheduledLockUnlockZone(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.LockUnlockZones.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_SetTimedAntiPassbackZone(IntPtr context, uint deviceID, IntPtr zones, uint zoneCount)
    {
        return On(context, deviceID, t => Store(t.TimedApbZones, zones, zoneCount, Marshal.SizeOf(typeof(BS2TimedAntiPassbackZone))));
    }

    public static int BS2_RemoveAllTimedAntiPassbackZone(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.TimedApbZones.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    // The terminals keep timed anti-passback zones only: there are no others to remove.
    public static int BS2_RemoveAllAntiPassbackZone(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => BS2ErrorCode.BS_SDK_SUCCESS);
    }
    #endregion

    #region authentication: operators and matching groups
    public static int BS2_GetAuthConfig(IntPtr context, uint deviceID, out BS2AuthConfig config)
    {
        BS2AuthConfig c = new BS2AuthConfig();
        int result = On(context, deviceID, t => { c = AuthConfigOf(t); return BS2ErrorCode.BS_SDK_SUCCESS; });
        config = c;
        return result;
    }

    public static int BS2_SetAuthConfig(IntPtr context, uint deviceID, ref BS2AuthConfig config)
    {
        BS2AuthConfig c = config;
        return On(context, deviceID, t => { SetAuthConfigOf(t, c.useGroupMatching, c.numOperators, c.operators); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_GetAuthConfigExt(IntPtr context, uint deviceID, out BS2AuthConfigExt config)
    {
        BS2AuthConfigExt c = Util.AllocateStructure<BS2AuthConfigExt>();
        int result = On(context, deviceID, t =>
        {
            if (!ModelOf(t).AuthConfigExt)
                return BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
            BS2AuthConfig basic = AuthConfigOf(t);
            c.useGroupMatching = basic.useGroupMatching;
            c.numOperators = basic.numOperators;
            c.operators = basic.operators;
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
        config = c;
        return result;
    }

    public static int BS2_SetAuthConfigExt(IntPtr context, uint deviceID, ref BS2AuthConfigExt config)
    {
        BS2AuthConfigExt c = config;
        return On(context, deviceID, t =>
        {
            if (!ModelOf(t).AuthConfigExt)
                return BS2ErrorCode.BS_SDK_ERROR_NOT_SUPPORTED;
            SetAuthConfigOf(t, c.useGroupMatching, c.numOperators, c.operators);
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_GetAllAuthOperatorLevelEx(IntPtr context, uint deviceID, out IntPtr operatorLevelObj, out uint numOperatorLevel)
    {
        return All(context, deviceID, t => t.Operators.Select(o => Util.StructToBytes(ref o)), out operatorLevelObj, out numOperatorLevel);
    }

    // Sets the operators' levels: level 0 takes a user off the operators.
    public static int BS2_SetAuthOperatorLevelEx(IntPtr context, uint deviceID, IntPtr operatorLevels, uint operatorLevelCount)
    {
        return On(context, deviceID, t =>
        {
            foreach (BS2AuthOperatorLevel o in Read<BS2AuthOperatorLevel>(operatorLevels, operatorLevelCount).Select(Util.ConvertTo<BS2AuthOperatorLevel>))
            {
                t.Operators.RemoveAll(x => x.userID.SequenceEqual(o.userID));
                if (o.level != 0)
                    t.Operators.Add(o);
            }
            return BS2ErrorCode.BS_SDK_SUCCESS;
        });
    }

    public static int BS2_RemoveAllAuthOperatorLevelEx(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Operators.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }

    public static int BS2_SetAuthGroup(IntPtr context, uint deviceID, IntPtr authGroups, uint authGroupCount)
    {
        return On(context, deviceID, t => Store(t.AuthGroups, authGroups, authGroupCount, Marshal.SizeOf(typeof(BS2AuthGroup))));
    }

    public static int BS2_GetAllAuthGroup(IntPtr context, uint deviceID, out IntPtr authGroupObjs, out uint numAuthGroup)
    {
        return All(context, deviceID, t => t.AuthGroups.Values, out authGroupObjs, out numAuthGroup);
    }

    public static int BS2_RemoveAllAuthGroup(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.AuthGroups.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }
    #endregion

    #region event log
    public static int BS2_GetLog(IntPtr context, uint deviceID, uint eventId, uint amount, out IntPtr logObjs, out uint numLog)
    {
        return All(context, deviceID, t => t.Events.Where(e => e.id > eventId).Take(amount == 0 ? int.MaxValue : (int)amount)
            .Select(e => Util.StructToBytes(ref e)), out logObjs, out numLog);
    }

    public static int BS2_ClearLog(IntPtr context, uint deviceID)
    {
        return On(context, deviceID, t => { t.Events.Clear(); return BS2ErrorCode.BS_SDK_SUCCESS; });
    }
    #endregion
}

public static class Util
{
    public static T AllocateStructure<T>()
    {
        return ConvertTo<T>(new byte[Marshal.SizeOf(typeof(T))]);
    }

    public static T[] AllocateStructureArray<T>(int count)
    {
        T[] array = new T[count];
        for (int i = 0; i < count; i++)
            array[i] = AllocateStructure<T>();
        return array;
    }

    public static T ConvertTo<T>(byte[] bytes)
    {
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { return (T)Marshal.PtrToStructure(pin.AddrOfPinnedObject(), typeof(T)); }
        finally { pin.Free(); }
    }

    public static byte[] StructToBytes<T>(ref T value)
    {
        byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { Marshal.StructureToPtr(value, pin.AddrOfPinnedObject(), false); }
        finally { pin.Free(); }
        return bytes;
    }

    public static DateTime ConvertFromUnixTimestamp(uint timestamp)
    {
        return new DateTime(1970, 1, 1).AddSeconds(timestamp);
    }
}
