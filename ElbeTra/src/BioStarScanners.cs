/*
 * Wraps a native access-control device SDK (BSSDK) in a COM-creatable object whose methods return
 * "" or data on success and ErrorMessage text on failure. Devices sit in static parallel arrays
 * indexed by slot. Initialise_BSSDK allocates them, SearchDevice_InLAN or SearchDevice_ByIP2 fill
 * them, and many later calls find a slot by device ID and open it through
 * Device_ConnectIfNecessary. Enrolment happens in two phases: AllDevices_AddTemplate and
 * User_Clear only queue work per device, and Upload deletes the queued users and sends the
 * buffered users in chunks of 64. Schedule and access-group indexes are cached in two hashtables
 * keyed by device ID.
 */
namespace ElbeTra
{
    using System;
    using System.Text;
    using System.Threading;
    using System.Collections;
    using static BSSDK;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;
    using System.Dynamic;
    using System.IO;
    using System.Diagnostics;
    using System.Reflection;
    using System.Collections.Generic;

    /// <summary>
    /// COM registration for this type. The fixed Guid and ProgId let script hosts and other COM
    /// clients create it by name, and AutoDispatch exposes the public methods through late-bound
    /// IDispatch calls. IObjectSafety lets a host ask whether the object may run under untrusted
    /// script. Public methods take plain strings and numbers, which suits such late-bound callers.
    /// </summary>
    [
    Guid("FD8A55A2-2B8F-420a-8AF8-1F520D42E456"),
    ClassInterface(ClassInterfaceType.AutoDispatch),
    ProgId("ElbeTra.BioStarScanners")
    ]
    public sealed class BioStarScanners : IObjectSafety
    {
        /// <summary>
        /// Signature shared by ESIIS_GetLogInfo and ESIIS_GetLogInfoEx. Each reads the record at
        /// currentLogIndex from the same unmanaged buffer, raises lastTime to the newest event time
        /// seen and flags connect/disconnect events. Device_ReadLogs_ByStartTime binds one of them
        /// per device type, so its formatting loop does not need to know the record layout.
        /// </summary>
        public delegate string ESIIS_GetLogInfo_Delegate(IntPtr allLogs_Buffer,
            int currentLogIndex, ref int lastTime, out bool isConnectLog);
        /// <summary>
        /// Signature shared by ESIIS_ReadLog and ESIIS_ReadLogEx. handle is the open device socket
        /// and startTime is the lower time bound passed to the SDK. logCount receives how many
        /// records one call filled, and currentLogIndex is the record index in logRecord where the
        /// page is written, so repeated calls append page after page.
        /// </summary>
        public delegate int ESIIS_ReadLog_Delegate(int handle, int startTime,
            ref int logCount, IntPtr logRecord, int currentLogIndex);

        #region LOCAL CONSTANTS
        /// <summary>
        /// Bit flags of the IObjectSafety protocol; GetInterfaceSafetyOptions ORs them into a
        /// supported mask of 3 while enabling none.
        /// </summary>
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        private const int S_OK = 0;
        /// <summary>
        /// HRESULT E_FAIL. The literal is above int.MaxValue, so unchecked reinterprets its bits as
        /// the negative int that a COM caller expects.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);

        public const Boolean m_DEBUGGING_MODE = true;
        /// <summary>
        /// Marks a slot of m_DeviceHandle, and udpHandle, as having no open socket.
        /// Device_IsConnected, Device_Disconnect and SearchDevice_ByIP2 compare against it, which
        /// is why Initialise_BSSDK writes it into every slot instead of leaving the default 0.
        /// </summary>
        public const Int32 HANDLE_INVALID = -1;
        /// <summary>
        /// Byte size of one fingerprint template. AllDevices_AddTemplate pads or cuts each decoded
        /// template to this size and stores it twice, so one finger takes 2 × 384 = 768 bytes.
        /// getTemplates sizes its batch as TEMPLATE_SIZE × 2 per finger.
        /// </summary>
        public const Int32 TEMPLATE_SIZE = 384;
        /// <summary>
        /// Capacity of the device table arrays; m_NumOfDevice counts how many leading slots are in
        /// use.
        /// </summary>
        public const Int32 MAX_DEVICE = 512;
        /// <summary>
        /// Number of face types per user. AllDevices_AddFaceTemplate accepts five
        /// header/image/template triples, and numOfFace, numOfUpdatedFace and faceStillcutLen in
        /// the user header are indexed by face type.
        /// </summary>
        public const int BS_FST_MAX_FACE_TYPE = 5;
        /// <summary>
        /// Templates per face type. The user header flattens them so that face type f, template j
        /// sits at f × 25 + j; for example, type 2, template 3 lands at slot 53.
        /// </summary>
        public const int BS_FST_MAX_FACE_TEMPLATE = 25;
        public const int BS_FST_FACETEMPLATE_SIZE = 2000;
        /// <summary>
        /// Size of the still-image buffer that Device_ReadFace passes to the scan call: 100 × 1024
        /// = 102400 bytes.
        /// </summary>
        public const int BS_MAX_IMAGE_SIZE = 100 * 1024;
        #endregion

        #region IObjectSafety Members
        /// <summary>
        /// Answers a COM host's safety query. Both flags are reported as supported, but the enabled
        /// mask is 0 for whatever interface riid names. The method returns S_OK so the host reads
        /// the masks instead of treating the call as failed.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref System.Guid riid,
           out int pdwSupportedOptions, out int pdwEnabledOptions)
        {
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER |
                INTERFACESAFE_FOR_UNTRUSTED_DATA;
            pdwEnabledOptions = 0;   // not safe for untrusted scripts: it opens doors, clears and updates devices
            return S_OK;
        } // GetInterfaceSafetyOptions

        /// <summary>
        /// Accepts a request only when it turns nothing on, because the test is dwOptionSetMask AND
        /// dwEnabledOptions. For example, mask 3 with enabled 0 gives 0 and returns S_OK, while
        /// mask 1 with enabled 1 gives 1 and returns E_FAIL.
        /// </summary>
        public int SetInterfaceSafetyOptions(ref System.Guid riid,
            int dwOptionSetMask, int dwEnabledOptions)
        {
            return (dwOptionSetMask & dwEnabledOptions) == 0 ? S_OK : E_FAIL;  // never made safe for untrusted callers or data
        } // SetInterfaceSafetyOptions
        #endregion

        #region PRIVATE STATIC VARIABLES
        /// <summary>
        /// Number of used slots in the parallel device arrays below. Slot k of m_DeviceID,
        /// m_DeviceType, m_DeviceAddr, m_DevicePort and m_DeviceHandle together describes one
        /// device. BS_SearchDeviceInLAN overwrites this count by ref, SearchDevice_ByIP2 adds one
        /// per new device, and Initialise_BSSDK resets it to 0.
        /// </summary>
        private static Int32 m_NumOfDevice = 0;
        /// <summary>
        /// Device ID per slot. Device_GetIndex searches here, so a device must first be found by
        /// SearchDevice_InLAN or SearchDevice_ByIP2 before any ID-based call can reach it. These
        /// arrays stay null until Initialise_BSSDK runs.
        /// </summary>
        private static UInt32[] m_DeviceID;
        private static Int32[] m_DeviceType;
        /// <summary>
        /// IPv4 address per slot, packed as a uint with the first octet in the lowest byte (see
        /// GetUINTFromIP); CollectDevices and Device_Connect unpack it.
        /// </summary>
        private static UInt32[] m_DeviceAddr;
        /// <summary>
        /// TCP port per slot. 0 means unknown, and SearchDevice_ByIP2 fills the port only while it
        /// is still 0.
        /// </summary>
        private static Int32[] m_DevicePort;
        /// <summary>
        /// Open socket handle per slot, or HANDLE_INVALID. Device_ConnectIfNecessary opens it on
        /// demand and Device_Disconnect resets it.
        /// </summary>
        private static Int32[] m_DeviceHandle;
        /// <summary>
        /// Last log count read by BS_GetLogCount. Device_CountLogs returns it, and
        /// Device_ReadLogs_ByStartTime sizes its record buffer from it.
        /// </summary>
        private static Int32 m_NumOfLog = 0;
        /// <summary>
        /// Internal UDP socket opened by SearchDevice_InLAN and used by Device_GetIPInfo to read
        /// configurations. CloseInternalUDP closes it and puts HANDLE_INVALID back.
        /// </summary>
        private static Int32 udpHandle = HANDLE_INVALID;
        /// <summary>
        /// Configurations last read by Device_GetIPInfo for each device family. Marshal.SizeOf on
        /// these fields sizes the unmanaged buffer that each read uses.
        /// </summary>
        private static BEConfigData m_ConfigBEPlus;
        private static BEConfigDataBLN m_ConfigBLN;
        private static BSIPConfig m_ConfigBST;
        /// <summary>
        /// Outer key is "_" + deviceID; the value is a Hashtable from "_" + ts_id to the
        /// device-side schedule index, kept as a string. For example, "_1234" maps to { "_17" → "3"
        /// }.
        /// </summary>
        private static Hashtable m_hTSList = new Hashtable();
        /// <summary>
        /// Outer key is "_" + deviceID; the value is a Hashtable from an access-group key to its
        /// device-side index as a string. Device_AddAG_TS writes keys as "g_id_ts_id", such as
        /// "12_17". When Collect_All_AG reads groups back, the key is the text before '#' in the
        /// group name.
        /// </summary>
        private static Hashtable m_hAGList = new Hashtable();
        /// <summary>
        /// Capacity of each per-device pending user array; template arrays get twice this many
        /// slots. The count dictionaries hold the next free slot, so at most this many users can be
        /// buffered per device between Upload calls.
        /// </summary>
        private static int USERS_BUFFER_MAX_SIZE = 3000;
        /// <summary>
        /// Pending user headers per device ID, stored as boxed structs of the device's header type.
        /// AllDevices_AddTemplate fills them and enrollMultipleUsers consumes them. The matching
        /// count dictionary holds how many leading slots are real users.
        /// </summary>
        private static Dictionary<uint, object[]> usersBufferByDeviceId = new Dictionary<uint, object[]>();
        private static Dictionary<uint, int> usersCountByDeviceId = new Dictionary<uint, int>();
        /// <summary>
        /// Per-device template byte arrays, at the same slot index as the user header. The next
        /// dictionary holds the finger count of that user, which enrollMultipleUsers sums per batch
        /// to size the template array.
        /// </summary>
        private static Dictionary<uint, byte[][]> templatesBufferByDeviceId = new Dictionary<uint, byte[][]>();
        private static Dictionary<uint, int[]> templatesUsersCountByDeviceId = new Dictionary<uint, int[]>();
        /// <summary>
        /// Duress-card counterparts of the four dictionaries above. Upload sends this set first,
        /// using the duress header types, and then the normal set.
        /// </summary>
        private static Dictionary<uint, object[]> usersDuressBufferByDeviceId = new Dictionary<uint, object[]>();
        private static Dictionary<uint, int> usersDuressCountByDeviceId = new Dictionary<uint, int>();
        private static Dictionary<uint, byte[][]> templatesDuressBufferByDeviceId = new Dictionary<uint, byte[][]>();
        private static Dictionary<uint, int[]> templatesUsersDuressCountByDeviceId = new Dictionary<uint, int[]>();
        /// <summary>
        /// User IDs queued per device by User_Clear. Users_Clear, called from Upload, deletes them
        /// on the device and empties the table.
        /// </summary>
        private static Dictionary<uint, Hashtable> usersToClearByDeviceId = new Dictionary<uint, Hashtable>();
        #endregion

        public static StreamWriter log_sw = null;

        #region LOCAL METHODS
        /// <summary>
        /// Resets the device table and both the schedule and access-group caches, then starts the
        /// SDK. Returns "" on success or error text. It must run before any call that indexes the
        /// device arrays, since they are allocated here. The pending enrolment and deletion
        /// dictionaries are left as they are.
        /// </summary>
        public string Initialise_BSSDK()
        {
            m_NumOfDevice = 0;
            m_hTSList = new Hashtable();
            m_hAGList = new Hashtable();
            m_DeviceID = new UInt32[MAX_DEVICE];
            m_DeviceType = new Int32[MAX_DEVICE];
            m_DeviceAddr = new UInt32[MAX_DEVICE];
            m_DevicePort = new Int32[MAX_DEVICE];
            m_DeviceHandle = new Int32[MAX_DEVICE];

            // Slots start as HANDLE_INVALID rather than the default 0, so Device_IsConnected and
            // Device_ConnectIfNecessary treat each new slot as not yet connected.
            for (Int32 i = 0; i < MAX_DEVICE; i++)
            {
                m_DeviceHandle[i] = HANDLE_INVALID;
            }

            Int32 result;
            result = BS_InitSDK();
            if (result != 0)
                return ErrorMessage(result, "Can't initialize the SDK");
            return "";
        } // Initialise_BSSDK

        public UInt32 GetUINTFromIP(string p_ip)
        {
            System.Net.IPAddress ipAddress = System.Net.IPAddress.Parse(p_ip);
            return (UInt32)BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0);
        }
        /// <summary>
        /// Search for devices in the LAN
        /// </summary>
        /// <returns></returns>
        public string SearchDevice_InLAN()
        {
            // Opens the internal UDP socket into udpHandle and runs the LAN search. The search
            // overwrites m_NumOfDevice and the leading ID, type and address slots; ports and
            // handles are not touched. Returns the device list from CollectDevices, or an error if
            // the socket cannot be opened. The socket stays open for Device_GetIPInfo until
            // CloseInternalUDP is called.
            Int32 result;
            result = BS_OpenInternalUDP(ref udpHandle);
            if (result != 0)
                return ErrorMessage(result, "SearchDevice_InLAN: Can't open internal UDP socket");
            try
            {
                // m_NumOfDevice is passed by ref and receives the number of devices found; the
                // three arrays receive their entries from slot 0 on.
                result = BS_SearchDeviceInLAN(udpHandle,
                        ref m_NumOfDevice,
                        m_DeviceID,
                        m_DeviceType,
                        m_DeviceAddr);
            }
            finally
            {
            }
            return CollectDevices();
        } // SearchDevice_InLAN

        /// <summary>
        /// Closes the UDP socket opened by SearchDevice_InLAN if one is open. On an SDK failure the
        /// error is returned before udpHandle is reset, so the handle is kept and a later call can
        /// try again. With no socket open, the call just returns "".
        /// </summary>
        public string CloseInternalUDP()
        {
            try
            {
                if (udpHandle != HANDLE_INVALID)
                {
                    Int32 result = BS_CloseInternalUDP(udpHandle);
                    if (result != 0)
                        return ErrorMessage(result, "CloseInternalUDP");
                }
                udpHandle = HANDLE_INVALID;
            }
            finally
            {
            }

            return "";
        } // CloseInternalUDP

        /// <summary>
        /// Search for device identified by IP
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public string SearchDevice_ByIP(string ip, int port)
        {
            return SearchDevice_ByIP2(ip, port, 0, false);
        }

        /// <summary>
        /// Connects to one device by address and registers it in the device table. BS_OpenSocket is
        /// tried up to three times with 5 s sleeps between attempts, and then the device reports
        /// its ID and type; if p_deviceID is nonzero, the two IDs must match. A known ID updates
        /// its slot and an unknown one is appended. With setFocus, the socket stays open in the
        /// slot and is focused; otherwise it is closed and the device list is returned.
        /// </summary>
        public string SearchDevice_ByIP2(string ip, int port, UInt32 p_deviceID, bool setFocus)
        {
            Int32 handle = HANDLE_INVALID;
            // A slot that already has an open socket is closed first, because the new handle
            // replaces it in m_DeviceHandle below.
            if (p_deviceID != 0)
            {
                Int32 si = Device_GetIndex(p_deviceID);
                if (si >= 0)
                    if (m_DeviceHandle[si] != HANDLE_INVALID)
                        Device_Disconnect(p_deviceID);
            }

            int result;
            // Three attempts in total: each failure waits 5 s through Sleep2 and tries again, so
            // an unreachable address returns its error after about 10 s of sleeping plus the time
            // the attempts take.
            result = BS_OpenSocket(ip, port, ref handle);
            if (result != 0)
            {
                Sleep2(5 * 1000);
                result = BS_OpenSocket(ip, port, ref handle);
                if (result != 0)
                {
                    Sleep2(5 * 1000);
                    result = BS_OpenSocket(ip, port, ref handle);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "SearchDevice_ByIP: Can't open the communication channel at " + ip + ":" + port);
                    }
                }
            }

            Int32
                deviceID = 0,
                deviceType = 0;

            // On failure the fresh socket is closed before returning, so its handle is not left
            // open outside the table.
            result = BS_GetDeviceID(handle, ref deviceID, ref deviceType);
            if (result != 0)
            {
                BS_CloseSocket(handle);
                return ErrorMessage(result, "Can't get DEVICE ID for IP=" + ip);
            }
            // The check runs only when both the expected ID and the reported ID are nonzero. For
            // example, expecting 1234 while the device reports 5678 closes the socket and returns
            // the mismatch text.
            if (p_deviceID != 0)
                if (deviceID != 0)
                    if (p_deviceID != deviceID)
                    {
                        BS_CloseSocket(handle);
                        return ErrorMessage(result, "Different device ID: " + p_deviceID + "<>" + deviceID);
                    }

            // These three types report their ID through BS_GetBiostationID, which replaces the
            // value from BS_GetDeviceID before the table is searched.
            if (deviceType == BS_DEVICE_BIOSTATION
                || deviceType == BS_DEVICE_BIOSTATION_T2
                || deviceType == BS_DEVICE_XSTATION)
            {
                result = BS_GetBiostationID(handle, ref deviceID);
                if (result != 0)
                {
                    BS_CloseSocket(handle);
                    return ErrorMessage(result, "Can't get BS/X-Station ID for IP=" + ip);
                }
            }

            UInt32
            useIndexIfFound = 0;
            bool
                found = false;
            if (m_NumOfDevice > 0)
            {
                // The loop does not stop at a match, so if the ID occurs in several slots, the
                // last one is used. An already known port is kept, and the handle is replaced.
                for (UInt32 i = 0; i < m_NumOfDevice; i++)
                    if ((Int32)m_DeviceID[i] == deviceID)
                    {
                        useIndexIfFound = i;
                        found = true;
                        if (m_DevicePort[i] == 0) m_DevicePort[i] = port;
                        m_DeviceHandle[i] = handle;
                    }
            }
            if (!found)
            {
                // A new device goes to the next free slot and m_NumOfDevice grows by one. The
                // stored address comes from the ip text, not from the device.
                useIndexIfFound = (UInt32)m_NumOfDevice;
                m_DeviceType[m_NumOfDevice] = deviceType;
                m_DeviceAddr[m_NumOfDevice] = this.GetUINTFromIP(ip);
                m_DevicePort[m_NumOfDevice] = port;
                m_DeviceID[m_NumOfDevice] = (UInt32)deviceID;
                m_DeviceHandle[m_NumOfDevice] = handle;
                m_NumOfDevice++;
            }

            if (setFocus)
            {
                // SetDevice_Focus takes the slot index, not the device ID. The caller then keeps
                // working through that slot's m_DeviceHandle, and "" signals success.
                SetDevice_Focus(useIndexIfFound);
                return "";
            }
            else
            {
                // Without setFocus the call only registers the device. Close errors are swallowed
                // and the slot is marked HANDLE_INVALID, so Device_ConnectIfNecessary reopens it
                // on the next use.
                try { BS_CloseSocket(handle); }
                catch (Exception) { }
                m_DeviceHandle[useIndexIfFound] = HANDLE_INVALID;

                return CollectDevices();
            }

        } // SearchDevice_ByIP2

        /// <summary>
        /// Collect list with devices currently searched in the system
        /// </summary>
        /// <returns>string hat contains as pipe separated items, each item containins /
        /// device type, device IP and Device ID separated by '^^'</returns>
        private string CollectDevices()
        {
            if (m_NumOfDevice == 0)
                return ErrorMessage(-1, "Can't find any device!");

            string result = "";
            for (Int32 i = 0; i < m_NumOfDevice; i++)
            {
                string devType = "";

                // Maps the SDK type constant to a display label; types that are not listed become
                // "unknown".
                if (m_DeviceType[i] == BS_DEVICE_BIOSTATION)
                    devType = "BioStation";
                else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION_T2)
                    devType = "BioStation T2";
                else if (m_DeviceType[i] == BS_DEVICE_XSTATION)
                    devType = "X-Station";
                else if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_W2)
                    devType = "D-Station";
                else if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS)
                    devType = "BioEntry Plus";
                else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS)
                    devType = "XPass";
                else if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_W)
                    devType = "BioEntry W";
                else if (m_DeviceType[i] == BS_DEVICE_FSTATION)
                    devType = "FaceStation";
                else if (m_DeviceType[i] == BS_DEVICE_XPASS_SLIM)
                    devType = "Xpass Slim";
                else if (m_DeviceType[i] == BS_DEVICE_BIOLITE_N)
                    devType = "BioLite Net";
                else
                    devType = "unknown";

                // Unpacks m_DeviceAddr lowest byte first, the order in which GetUINTFromIP stored
                // it: 0x0A01A8C0 gives 192, 168, 1, 10.
                devType += "^^" + (m_DeviceAddr[i] & 0xFF) + ".";
                devType += ((m_DeviceAddr[i] >> 8) & 0xFF) + ".";
                devType += ((m_DeviceAddr[i] >> 16) & 0xFF) + ".";
                devType += ((m_DeviceAddr[i] >> 24) & 0xFF);
                devType += "^^" + m_DeviceID[i];

                // The "|" separator goes before every item except the first.
                result += (result == "" ? "" : "|") + devType;
            } // for()
            return result;
        } // CollectDevices

        /// <summary>
        /// Collect all the time schedules in device
        /// </summary>
        /// <returns>string with a pipe separated list of timeschedules</returns>
        public string Collect_All_TS(UInt32 deviceID)
        {
            // Rebuilds one device's schedule-index cache from what the device holds. The old table
            // is replaced by an empty one before reading, so a read failure leaves the device with
            // no cached indexes rather than stale ones. The device's list is returned as read,
            // after caching each entry whose name starts with a numeric "ts_id#" prefix.
            if (m_hTSList.Contains("_" + deviceID))
            {
                m_hTSList.Remove("_" + deviceID);
            }
            m_hTSList.Add("_" + deviceID, new Hashtable());
            string allTSs = "";
            try
            {
                Int32 connected = -1;
                // Connects only if the slot has no open socket. The out value is the slot index,
                // but the code below looks the slot up again by ID.
                string result2 = Device_ConnectIfNecessary(deviceID, out connected);
                if (result2 != "")
                    return "Device_ReadCard::" + result2;
                Int32 idx = Device_GetIndex(deviceID);
                if (idx == -1)
                    return ErrorMessage((int)deviceID, "Device_GetIndex: Can't connect to [" + deviceID + "]");

                allTSs = Device_GetAll_TimeSchedules(idx);
            }
            catch (Exception ex)
            {
                return ErrorMessage((int)deviceID, "Collect_All_TS Exception:" + ex.Message);
            }
            // Error text and an empty result are passed through unchanged, and the new cache stays
            // empty.
            if (allTSs != null)
            {
                if (allTSs.StartsWith("ERR"))
                {
                    return allTSs;
                }
                if (allTSs == "")
                {
                    return allTSs;
                }
            }

            // Device_GetAll_TimeSchedules returns "count|item~~^~~item", where each item is
            // "scheduleID^^name^^days". Here the first field, held in tsName, is the device index,
            // and the name split at '#' gives the ts_id that Device_Add_TS put in front. For
            // example, "3^^17#Office^^Mon (8:30-17:0)" caches ts_id 17 → index 3.
            string[] allResultsArray = allTSs.Split(new char[] { '|' });
            int countTS = 0;
            Int32.TryParse(allResultsArray[0], out countTS);
            if (countTS > 0)
            {
                string[] arrTS = allResultsArray[1].Split(new string[] { "~~^~~" }, StringSplitOptions.None);
                for (int i = 0; i < arrTS.Length; i++)
                {
                    string[] arrTS2 = arrTS[i].Split(new string[] { "^^" }, StringSplitOptions.None);
                    string tsName = arrTS2[0];
                    string tsDetails = arrTS2[1];
                    string[] arrTS3 = tsDetails.Split(new char[] { '#' });
                    string scheduleID = arrTS3[0];
                    int ts_id = 0;
                    Int32.TryParse(scheduleID, out ts_id);
                    int tsIDX = 0;
                    Int32.TryParse(tsName, out tsIDX);
                    // Entries whose index or prefix does not parse, or is 0, are skipped; this
                    // covers a schedule named without a "number#" prefix.
                    if (tsIDX != 0 && ts_id != 0)
                        AddTSInList(deviceID, ts_id, tsIDX);
                }
            }

            return allTSs;
        } // Collect_All_TS

        /// <summary>
        /// Collect all the access groups in device
        /// </summary>
        /// <returns>string with a pipe separated list of access groups</returns>
        public string Collect_All_AG(UInt32 deviceID)
        {
            // Same rebuild as Collect_All_TS, but for access groups. Each item is
            // "groupID^^name^^readers", and the cache key is the name up to '#'. For example,
            // "5^^12_17#Staff^^1234-3" caches key "12_17" → 5, the key form that Device_Add_AG_TS
            // writes. A name without '#' is cached under the whole name.
            if (m_hAGList.Contains("_" + deviceID))
            {
                m_hAGList.Remove("_" + deviceID);
            }
            m_hAGList.Add("_" + deviceID, new Hashtable());
            string allAGs = "";
            try
            {
                Int32 connected = -1;
                string result2 = Device_ConnectIfNecessary(deviceID, out connected);
                if (result2 != "")
                    return "Device_ReadCard::" + result2;
                Int32 idx = Device_GetIndex(deviceID);
                if (idx == -1)
                    return ErrorMessage((int)deviceID, "Device_GetIndex: Can't connect to [" + deviceID + "]");

                allAGs = Device_GetAll_AccessGroups(idx);
            }
            catch (Exception ex)
            {
                return ErrorMessage((int)deviceID, "Collect_All_TS Exception:" + ex.Message);
            }
            if (allAGs != null)
            {
                if (allAGs.StartsWith("ERR"))
                {
                    return allAGs;
                }
                if (allAGs == "")
                {
                    return allAGs;
                }
            }

            string[] allResultsArray = allAGs.Split(new char[] { '|' });
            int countAG = 0;
            Int32.TryParse(allResultsArray[0], out countAG);
            if (countAG > 0)
            {
                string[] arrAG = allResultsArray[1].Split(new string[] { "~~^~~" }, StringSplitOptions.None);
                for (int i = 0; i < arrAG.Length; i++)
                {
                    string[] arrAG2 = arrAG[i].Split(new string[] { "^^" }, StringSplitOptions.None);
                    string groupId = arrAG2[0];
                    string groupName = arrAG2[1];
                    string[] arrName = groupName.Split(new char[] { '#' });
                    string agKey = arrName[0];
                    int idx = 0;
                    Int32.TryParse(groupId, out idx);
                    // Skipped when the group ID does not parse or is 0, or when the key part is
                    // empty.
                    if (idx != 0 && agKey != "")
                        AddAGInList(deviceID, agKey, idx);
                }
            }

            return allAGs;
        } // Collect_All_AG

        #region FaceStation enrollment
        /// <summary>
        /// Enrols one face user on every FSTATION-type device in the pipe-separated deviceslist.
        /// The fifteen base64 arguments are decoded first, so each must be valid base64 even for
        /// unused face slots ("" decodes to an empty array). For each device, a zeroed FSUserHdrEx
        /// is filled from the headers and user fields, images and templates are concatenated into
        /// two buffers, and BS_EnrollUserFStationEx is called. The first failing device ends the
        /// call with a message; devices before it stay enrolled. Success returns "".
        /// </summary>
        public string AllDevices_AddFaceTemplate(string deviceslist, uint hasfaces, uint countfaces,
             string header1, string image1, string template1,
             string header2, string image2, string template2,
             string header3, string image3, string template3,
             string header4, string image4, string template4,
             string header5, string image5, string template5,
            uint userID, string userName, string userPwd,
            int adminLevel, int securityLevel, string startDate, string expiryDate,
            ushort authMode, string accessGroup, byte cardType, string cardID, string cardCustom)
        {
            int result = 0;
            string lastError = "";
            byte[][] withHeader = new byte[BS_FST_MAX_FACE_TYPE][];
            byte[][] withImage = new byte[BS_FST_MAX_FACE_TYPE][];
            byte[][] withFmpData = new byte[BS_FST_MAX_FACE_TYPE][];

            withHeader[0] = Convert.FromBase64String(header1);
            withHeader[1] = Convert.FromBase64String(header2);
            withHeader[2] = Convert.FromBase64String(header3);
            withHeader[3] = Convert.FromBase64String(header4);
            withHeader[4] = Convert.FromBase64String(header5);

            withImage[0] = Convert.FromBase64String(image1);
            withImage[1] = Convert.FromBase64String(image2);
            withImage[2] = Convert.FromBase64String(image3);
            withImage[3] = Convert.FromBase64String(image4);
            withImage[4] = Convert.FromBase64String(image5);

            withFmpData[0] = Convert.FromBase64String(template1);
            withFmpData[1] = Convert.FromBase64String(template2);
            withFmpData[2] = Convert.FromBase64String(template3);
            withFmpData[3] = Convert.FromBase64String(template4);
            withFmpData[4] = Convert.FromBase64String(template5);

            string[] rDevices = deviceslist.Split(new char[] { '|' });
            string result2 = "";
            // Device IDs are compared numerically; text that is not a number makes Convert.ToInt64
            // throw. The last matching slot wins, and IDs not in the table are skipped silently.
            for (uint i = 0; i < rDevices.Length; i++)
            {
                int xi = -1;
                for (int ii = 0; ii < m_NumOfDevice; ii++)
                    if (m_DeviceID[ii] == Convert.ToInt64(rDevices[i]))
                        xi = ii;
                if (xi > -1)
                {
                    if (m_DeviceType[xi] == BS_DEVICE_FSTATION)
                    {
                        // Passes this slot's ID and type to the SDK for this handle before
                        // sending, as SetDevice_Focus does for other families.
                        BS_SetDeviceID(m_DeviceHandle[xi], m_DeviceID[xi], m_DeviceType[xi]);

                        // Allocates the header in unmanaged memory, zeroes it through a byte array
                        // and marshals it back. Every field, including fixed-size arrays,
                        // therefore starts at zero with the lengths that the marshalling layout
                        // declares. p is reused below to send the filled header.
                        IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FSUserHdrEx)));
                        int uLen = Marshal.SizeOf(typeof(FSUserHdrEx));
                        byte[] u = new byte[uLen];
                        Marshal.Copy(p, u, 0, uLen);
                        Array.Clear(u, 0, uLen);
                        Marshal.Copy(u, 0, p, uLen);
                        FSUserHdrEx user = (FSUserHdrEx)Marshal.PtrToStructure(p, typeof(FSUserHdrEx));

                        // Per-device buffers for the concatenated payload; these locals hide the
                        // class fields of the same names. stillcutData and fmpData are replaced by
                        // the decoded arrays inside the face loop.
                        byte[] m_StillcutData = new byte[512000];
                        byte[] m_FaceTemplate = new byte[250000];
                        byte[] m_FaceTemplateData = new byte[250000];
                        byte[] stillcutData = new byte[BS_MAX_IMAGE_SIZE];
                        byte[] fmpData = new byte[50000];
                        int stillcutOffset = 0;
                        int fmpOffset = 0;
                        int templateOffset = 0;

                        // hasfaces 0 sends a user with no faces. countfaces must not exceed
                        // BS_FST_MAX_FACE_TYPE (5), the length of the decoded arrays.
                        if (hasfaces != 0)
                            for (int faceType = 0; faceType < countfaces; faceType++)
                            {
                                // headerData only supplies a struct instance. The real header is
                                // copied from withHeader into a scratch block and marshalled back,
                                // so withHeader[faceType] must hold at least
                                // Marshal.SizeOf(FSUserTemplateHdr) bytes or Marshal.Copy throws.
                                IntPtr headerData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FSUserTemplateHdr)));

                                stillcutData = withImage[faceType];
                                fmpData = withFmpData[faceType];

                                FSUserTemplateHdr h = (FSUserTemplateHdr)Marshal.PtrToStructure(headerData, typeof(FSUserTemplateHdr));
                                int size = Marshal.SizeOf(h);
                                IntPtr ptr = Marshal.AllocHGlobal(size);

                                Marshal.Copy(withHeader[faceType], 0, ptr, size);
                                h = (FSUserTemplateHdr)Marshal.PtrToStructure(ptr, h.GetType());
                                Marshal.FreeHGlobal(ptr);

                                // Face types with no faces are skipped and do not count in
                                // numOfFaceType. The loop index still selects the slot, so face
                                // type 2 keeps slot 2 even when type 1 is empty.
                                if (h.numOfFace > 0)
                                {
                                    user.numOfFaceType++;
                                    user.numOfFace[faceType] = h.numOfFace;
                                    user.numOfUpdatedFace[faceType] = h.numOfUpdatedFace;

                                    // Copies the 25 template lengths into the flat array at
                                    // faceType × 25 + j; for example, type 1, template 4 goes to
                                    // slot 29.
                                    for (int j = 0; j < BS_FST_MAX_FACE_TEMPLATE; j++)
                                    {
                                        user.faceLen[faceType * BS_FST_MAX_FACE_TEMPLATE + j] = h.faceLen[j];
                                    }

                                    fmpOffset = 0;
                                    UInt32 checksumFace = 0;
                                    // checksumFace is set to 0 once per face type, not per
                                    // template, so each slot stores a running byte sum: templates
                                    // summing to 100 and 50 give checksums 100 and 150. fmpData is
                                    // read sequentially by faceLen, so the decoded template data
                                    // must be at least as long as the sum of the lengths.
                                    for (int j = 0; j < BS_FST_MAX_FACE_TEMPLATE; j++)
                                    {
                                        int len = h.faceLen[j];
                                        if (len > 0)
                                        {
                                            byte[] fmpTemplate = new byte[len];
                                            Buffer.BlockCopy(fmpData, fmpOffset, fmpTemplate, 0, len);

                                            for (int k = 0; k < h.faceLen[j]; k++)
                                            {
                                                checksumFace += fmpTemplate[k];
                                            }
                                            user.faceChecksum[faceType * BS_FST_MAX_FACE_TEMPLATE + j] = checksumFace;

                                            fmpOffset += len;
                                        }
                                    }

                                    // Still images are appended back to back. For example, sizes
                                    // 3000 and 2500 place the second image at offset 3000 in
                                    // m_StillcutData, whose 512000 bytes bound the total.
                                    user.faceStillcutLen[faceType] = h.imageSize;

                                    if (h.imageSize > 0)
                                        Buffer.BlockCopy(stillcutData, 0, m_StillcutData, stillcutOffset, (int)h.imageSize);
                                    stillcutOffset += (int)h.imageSize;

                                    // This face type's templates are appended to m_FaceTemplate in
                                    // slot order. templateOffset carries across face types, so the
                                    // buffer ends up holding the templates of all enrolled face
                                    // types consecutively.
                                    fmpOffset = 0;
                                    for (int j = 0; j < BS_FST_MAX_FACE_TEMPLATE; j++)
                                    {
                                        Buffer.BlockCopy(fmpData, fmpOffset, m_FaceTemplate, templateOffset, h.faceLen[j]);
                                        templateOffset += h.faceLen[j];
                                        fmpOffset += h.faceLen[j];
                                    }
                                }
                                Marshal.FreeHGlobal(headerData);
                            }

                        // The name is copied as UTF-16 bytes; a name longer than the marshalled
                        // name field makes BlockCopy throw.
                        byte[] temp = System.Text.Encoding.Unicode.GetBytes(userName);
                        Buffer.BlockCopy(temp, 0, user.name, 0, temp.Length);

                        ASCIIEncoding encoding = new ASCIIEncoding();
                        byte[] passwordInput = encoding.GetBytes(userPwd);
                        byte[] encryptedPassword = new byte[32];
                        // The SDK hashes the password with SHA-256 into 32 bytes, and those bytes
                        // fill user.password.
                        BS_EncryptSHA256(passwordInput, passwordInput.Length, encryptedPassword);
                        Buffer.BlockCopy(encryptedPassword, 0, user.password, 0, encryptedPassword.Length);

                        user.disabled = 0;
                        user.statusMask = 0;
                        user.ID = userID;

                        // The admin level becomes 1 for input 1 and 0 for anything else.
                        user.adminLevel = (ushort)((adminLevel == 1) ? 1 : 0);
                        user.securityLevel = (ushort)securityLevel;

                        // Dates are "day/month/year": index 2 is the year, 1 the month and 0 the
                        // day. Missing parts throw IndexOutOfRangeException, and invalid values
                        // throw from Convert or DateTime.
                        string[] arr1 = startDate.Split(new char[] { '/' });
                        string[] arr2 = expiryDate.Split(new char[] { '/' });

                        DateTime startTime = new DateTime(Convert.ToInt16(arr1[2]),
                                Convert.ToInt16(arr1[1]),
                                Convert.ToInt16(arr1[0]));
                        DateTime expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                                Convert.ToInt16(arr2[1]),
                                Convert.ToInt16(arr2[0]));
                        // Seconds since 1970-01-01, computed from the tick difference at
                        // 10,000,000 ticks per second, with no time-zone conversion. A date one
                        // day after that start gives 86400.
                        user.startDateTime = (uint)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
                        user.expireDateTime = (uint)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);

                        // 0 stays 0; any other mode becomes authMode + 1019, so 3 becomes 1022.
                        user.authMode = (UInt16)(authMode == 0 ? 0 : (authMode + 1020) - 1);

                        // Duress Card
                        user.bypassCard = cardType;

                        // Card ID
                        try
                        {
                            // Card IDs are hex text: "1A2B" gives 6699. Empty or invalid text
                            // gives 0.
                            user.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception e)
                        {
                            user.cardID = 0;
                        }

                        // customID
                        try
                        {
                            // The custom ID is read as hex here, while FillUserInfo_BIOSTATION
                            // reads it as decimal. Invalid text gives 0.
                            user.customID = UInt32.Parse(cardCustom, System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception e)
                        {
                            user.customID = 0;
                        }

                        // Setting the access group
                        try
                        {
                            // The access-group mask is hex text, so "1F" gives 0x1F. Text that
                            // does not parse gives 0xFFFFFFFF, with every bit set.
                            user.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
                        }
                        catch (System.Exception e)
                        {
                            user.accessGroupMask = 0xFFFFFFFF;
                        }

                        Marshal.StructureToPtr(user, p, true);
                        // The buffers are passed at full size. The lengths written into the header
                        // are the only record of how many bytes of each are filled.
                        result = BS_EnrollUserFStationEx(m_DeviceHandle[xi], p, m_StillcutData, m_FaceTemplate);
                        Marshal.FreeHGlobal(p);
                        m_StillcutData = null;
                        m_FaceTemplate = null;
                        // The result is checked per device. On failure lastError is returned at
                        // once, and later devices in the list are not tried.
                        if (result != 0)
                        {
                            lastError = "Cannot enroll the user, ii = " + xi + ", result = " + result
                                                + ", m_NumOfDevice = " + m_NumOfDevice;
                            return lastError;
                        }
                    }
                }
            }

            return result2;
        } // AllDevices_AddFaceTemplate
        #endregion
        /// <summary>
        /// Add template to all bio devices
        /// </summary>
        /// <param name="deviceslist"></param>
        /// <param name="stemplateData1"></param>
        /// <param name="stemplateData2"></param>
        /// <param name="userID"></param>
        /// <param name="userName"></param>
        /// <param name="userPwd"></param>
        /// <param name="fingerprints"></param>
        /// <param name="fc1"></param>
        /// <param name="fc2"></param>
        /// <param name="adminLevel"></param>
        /// <param name="securityLevel"></param>
        /// <param name="sd"></param>
        /// <param name="ed"></param>
        /// <param name="duress1"></param>
        /// <param name="duress2"></param>
        /// <param name="authMode"></param>
        /// <param name="accessGroup"></param>
        /// <param name="cardType"></param>
        /// <param name="cardID"></param>
        /// <param name="cardCustom"></param>
        /// <returns></returns>
        public string AllDevices_AddTemplate(string deviceslist, string stemplateData1, string stemplateData2,
            UInt32 userID, string userName, string userPwd,
            int fingerprints, int fc1, int fc2, int adminLevel, int securityLevel, string sd, string ed,
            byte duress1, byte duress2, UInt16 authMode, string accessGroup, byte cardType, string cardID, string cardCustom)
        {
            // Queues one fingerprint user for each device in the pipe-separated deviceslist;
            // nothing is sent here. The header is built in the format for the device's type and
            // stored, with its 768-byte-per-finger template block, in the static per-device
            // buffers at the slot given by the current count, which then grows by one. Upload
            // later sends and empties these buffers. Returns "" unless a device ID is not a
            // number.
            bool cardDuress = false;
            String msg_error = "";
            // Each decoded template is copied into a zeroed 384-byte array. Longer input is cut
            // and shorter input is padded with zeros; for example, 300 bytes leaves 84 trailing
            // zeros.
            Byte[] m_TemplateData1 = new Byte[TEMPLATE_SIZE];
            Byte[] m_TemplateData2 = new Byte[TEMPLATE_SIZE];
            Byte[] templateData1 = Convert.FromBase64String(stemplateData1);
            Byte[] templateData2 = Convert.FromBase64String(stemplateData2);

            long locSize = (templateData1.Length > TEMPLATE_SIZE) ? TEMPLATE_SIZE : templateData1.Length;
            for (int i = 0; i < locSize; i++)
            {
                m_TemplateData1[i] = templateData1[i];
            }

            // The second template is used only when fingerprints is 2; otherwise m_TemplateData2
            // stays zero and is not copied.
            if (fingerprints == 2)
            {
                locSize = (templateData2.Length > TEMPLATE_SIZE) ? TEMPLATE_SIZE : templateData2.Length;
                for (int i = 0; i < locSize; i++)
                {
                    m_TemplateData2[i] = templateData2[i];
                }
            }

            int fingerChecksum1 = 0, fingerChecksum2 = 0;
            // A new array is created on every call and a reference to it is stored in the buffers
            // below, so later calls do not overwrite earlier users' templates. The length is 768
            // per finger: 0 fingers give an empty array, 1 gives 768 bytes and 2 give 1536.
            m_TemplateData = new Byte[768 * fingerprints];
            if (fingerprints >= 1)
            {
                // Each template is written twice in a row: at offsets 0 and 384 for the first
                // finger, and 768 and 1152 for the second.
                Buffer.BlockCopy(m_TemplateData1, 0, m_TemplateData, 0, TEMPLATE_SIZE);
                Buffer.BlockCopy(m_TemplateData1, 0, m_TemplateData, TEMPLATE_SIZE, TEMPLATE_SIZE);

                // The checksum is the plain byte sum of the finger's 768 bytes, so both copies
                // count: a template summing to 5000 gives 10000. The header builders narrow it to
                // 16 bits later.
                for (int i = 0; i < 768; i++)
                {
                    fingerChecksum1 += m_TemplateData[i];
                }
            }

            if (fingerprints == 2)
            {
                Buffer.BlockCopy(m_TemplateData2, 0, m_TemplateData, 768, TEMPLATE_SIZE);
                Buffer.BlockCopy(m_TemplateData2, 0, m_TemplateData, 1152, TEMPLATE_SIZE);

                for (int i = 768; i < 1536; i++)
                {
                    fingerChecksum2 += m_TemplateData[i];
                }
            }

            string[] rDevices = deviceslist.Split(new char[] { '|' });

            // Card IDs of the form "duress*flag*id" mark a duress-card user. For example,
            // "duress*1*1A2B" sets cardDuress and leaves cardID as "1A2B"; any flag other than "1"
            // gives false. Fewer than three '*'-separated parts throw.
            Boolean isDuressCard = cardID.StartsWith("duress");
            if (isDuressCard)
            {
                string[] arryDuressCardID = cardID.Split(new char[] { '*' });
                if (arryDuressCardID[1] == "1")
                {
                    cardDuress = true;
                } else{
                    cardDuress = false;
                }
                cardID = arryDuressCardID[2];
            }

            for (uint i = 0; i < rDevices.Length; i++)
            {
                // A non-numeric device ID stops the whole call with error text; devices earlier in
                // the list have already been queued.
                uint deviceIDKey = 0;
                try {
                    deviceIDKey = Convert.ToUInt32(rDevices[i]);
                }
                catch (System.Exception e) {
                    return ErrorMessage(0, "ERROR Can not convert Device ID to UINT32 - AllDevices_AddTemplate:" + e.Message); 
                }
                
                // Looks the device up by ID. The last matching slot wins, and unknown IDs are
                // skipped without an error.
                int ii = -1;
                for (int j = 0; j < m_NumOfDevice; j++)
                {
                    if (m_DeviceID[j] == Convert.ToInt64(rDevices[i]))
                    {
                        ii = j;
                    }
                }
                if (ii > -1)
                {
                    // Fresh full-capacity arrays are filled with zeroed structs, the users already
                    // pending are copied over their front, and the new user goes at index count.
                    // The previous array is replaced rather than grown.
                    object[] structUsers = new object[USERS_BUFFER_MAX_SIZE];
                    object[] structDuressUsers = new object[USERS_BUFFER_MAX_SIZE];
                    int countUsers = !usersCountByDeviceId.ContainsKey(deviceIDKey) ? 0 : usersCountByDeviceId[deviceIDKey];
                    int countDuressUsers = !usersDuressCountByDeviceId.ContainsKey(deviceIDKey) ? 0 : usersDuressCountByDeviceId[deviceIDKey];
                    // Template arrays are reused when present; otherwise they are created with
                    // twice the user capacity.
                    byte[][] templatesBuffer = templatesBufferByDeviceId.ContainsKey(deviceIDKey) ? templatesBufferByDeviceId[deviceIDKey] : new byte[USERS_BUFFER_MAX_SIZE*2][];
                    byte[][] templatesDuressBuffer = templatesDuressBufferByDeviceId.ContainsKey(deviceIDKey) ? templatesDuressBufferByDeviceId[deviceIDKey] : new byte[USERS_BUFFER_MAX_SIZE*2][];
                    if ((m_DeviceType[ii] == BS_DEVICE_BIOENTRY_PLUS) ||
                        (m_DeviceType[ii] == BS_DEVICE_BIOLITE_N) ||
                        (m_DeviceType[ii] == BS_DEVICE_BIOSTATION_XPASS) ||
                        (m_DeviceType[ii] == BS_DEVICE_XPASS_SLIM) ||
                        (m_DeviceType[ii] == BS_DEVICE_BIOENTRY_W))
                    {
                        // Create the structure
                        if (((m_DeviceType[ii] == BS_DEVICE_BIOENTRY_PLUS) || (m_DeviceType[ii] == BS_DEVICE_BIOENTRY_W)) && isDuressCard)
                        {
                            AllocateStructureArray<BEUserHdr_DuressCard>(USERS_BUFFER_MAX_SIZE).CopyTo(structDuressUsers, 0);
                            if (usersDuressBufferByDeviceId.ContainsKey(deviceIDKey))// copying the users we already had
                            {
                                usersDuressBufferByDeviceId[deviceIDKey].CopyTo(structDuressUsers, 0);
                            }

                            structDuressUsers[countDuressUsers] = FillUserInfo_BE_DuressCard("add", userID, userName, userPwd,
                                    fingerprints, fingerChecksum1, fingerChecksum2,
                                    adminLevel, securityLevel, sd, ed,
                                    duress1, duress2, authMode, accessGroup, cardType, cardID, cardCustom, cardDuress);

                            // The template block and the finger count are stored at the same index
                            // as the header, and enrollMultipleUsers and getTemplates read them
                            // back by that index.
                            templatesDuressBuffer[countDuressUsers] = m_TemplateData;
                            int[] templatesCountDuress = templatesUsersDuressCountByDeviceId.ContainsKey(deviceIDKey) ? templatesUsersDuressCountByDeviceId[deviceIDKey] : new Int32[USERS_BUFFER_MAX_SIZE];
                            templatesCountDuress[countDuressUsers] = fingerprints;
                            templatesUsersDuressCountByDeviceId[deviceIDKey] = templatesCountDuress;
                            countDuressUsers++;

                        }
                        else
                        {
                            AllocateStructureArray<BEUserHdr>(USERS_BUFFER_MAX_SIZE).CopyTo(structUsers, 0);
                            if (usersBufferByDeviceId.ContainsKey(deviceIDKey))// copying the users we already had
                            {
                                usersBufferByDeviceId[deviceIDKey].CopyTo(structUsers, 0);
                            }
                            structUsers[countUsers] = FillUserInfo_BE("add", userID, userName, userPwd,
                                    fingerprints, fingerChecksum1, fingerChecksum2,
                                    adminLevel, securityLevel, sd, ed,
                                    duress1, duress2, authMode, accessGroup, cardType, cardID, cardCustom);

                            templatesBuffer[countUsers] = m_TemplateData;
                            int[] templatesCount = templatesUsersCountByDeviceId.ContainsKey(deviceIDKey) ? templatesUsersCountByDeviceId[deviceIDKey] : new Int32[USERS_BUFFER_MAX_SIZE];
                            templatesCount[countUsers] = fingerprints;
                            templatesUsersCountByDeviceId[deviceIDKey] = templatesCount;
                            countUsers++;
                        }
                    }
                    else if (m_DeviceType[ii] == BS_DEVICE_BIOSTATION)
                    {
                        // Create the structure
                        if (isDuressCard)
                        {
                            // BIOSTATION devices also have a duress-card header. Duress and normal
                            // users are kept in separate buffers, and Upload sends them in
                            // separate batches.
                            AllocateStructureArray<BSUserHdrEx_DuressCard>(USERS_BUFFER_MAX_SIZE).CopyTo(structDuressUsers, 0);
                            if(usersDuressBufferByDeviceId.ContainsKey(deviceIDKey)) // copying the users we already had
                            {
                                usersDuressBufferByDeviceId[deviceIDKey].CopyTo(structDuressUsers, 0);
                            }

                            structDuressUsers[countDuressUsers] = FillUserInfo_BIOSTATIONE_DuressCard("add", userID, userName, userPwd,
                                    fingerprints, fingerChecksum1, fingerChecksum2,
                                    adminLevel, securityLevel, sd, ed,
                                    duress1, duress2, authMode, accessGroup, cardType, cardID, cardCustom, cardDuress);

                            templatesDuressBuffer[countDuressUsers] = m_TemplateData;
                            int[] templatesCountDuress = templatesUsersDuressCountByDeviceId.ContainsKey(deviceIDKey) ? templatesUsersDuressCountByDeviceId[deviceIDKey] : new Int32[USERS_BUFFER_MAX_SIZE];
                            templatesCountDuress[countDuressUsers] = fingerprints;
                            templatesUsersDuressCountByDeviceId[deviceIDKey] = templatesCountDuress;
                            countDuressUsers++;
                        }
                        else{
                            AllocateStructureArray<BSUserHdrEx>(USERS_BUFFER_MAX_SIZE).CopyTo(structUsers, 0);
                            if (usersBufferByDeviceId.ContainsKey(deviceIDKey)) // copying the users we already had
                            {
                                usersBufferByDeviceId[deviceIDKey].CopyTo(structUsers, 0);
                            }

                            structUsers[countUsers] = FillUserInfo_BIOSTATION("add", userID, userName, userPwd,
                                    fingerprints, fingerChecksum1, fingerChecksum2,
                                    adminLevel, securityLevel, sd, ed,
                                    duress1, duress2, authMode, accessGroup, cardType, cardID, cardCustom);
                            
                            templatesBuffer[countUsers] = m_TemplateData;
                            int[] templatesCount = templatesUsersCountByDeviceId.ContainsKey(deviceIDKey) ? templatesUsersCountByDeviceId[deviceIDKey] : new Int32[USERS_BUFFER_MAX_SIZE];
                            templatesCount[countUsers] = fingerprints;
                            templatesUsersCountByDeviceId[deviceIDKey] = templatesCount;
                            countUsers++;
                        }
                    }
                    else if (m_DeviceType[ii] == BS_DEVICE_XSTATION)
                    {
                        // Create the structure
                        AllocateStructureArray<XSUserHdr>(USERS_BUFFER_MAX_SIZE).CopyTo(structUsers, 0);
                        // The users already pending for this device are copied over the fresh
                        // zeroed headers. XSTATION has no duress-card header, so a duress card ID,
                        // already stripped of its prefix, still lands in the normal buffers.
                        if (usersBufferByDeviceId.ContainsKey(deviceIDKey)) // copying the users we already had
                        {
                            usersBufferByDeviceId[deviceIDKey].CopyTo(structUsers, 0);
                        }

                        structUsers[countUsers] = FillUserInfo_XSTATION("add", userID, userName, userPwd,
                                fingerprints, fingerChecksum1, fingerChecksum2,
                                adminLevel, securityLevel, sd, ed,
                                duress1, duress2, authMode, accessGroup, cardType, cardID, cardCustom);

                        templatesBuffer[countUsers] = m_TemplateData;
                        int[] templatesCount = templatesUsersCountByDeviceId.ContainsKey(deviceIDKey) ? templatesUsersCountByDeviceId[deviceIDKey] : new Int32[USERS_BUFFER_MAX_SIZE];
                        templatesCount[countUsers] = fingerprints;
                        templatesUsersCountByDeviceId[deviceIDKey] = templatesCount;
                        countUsers++;
                    }
                    else if (m_DeviceType[ii] == BS_DEVICE_BIOSTATION_T2)
                    {
                        // Create the structure
                        AllocateStructureArray<BS2UserHdr>(USERS_BUFFER_MAX_SIZE).CopyTo(structUsers, 0);
                        // BIOSTATION_T2 likewise has only the normal header type and buffers.
                        if (usersBufferByDeviceId.ContainsKey(deviceIDKey)) // copying the users we already had
                        {
                            usersBufferByDeviceId[deviceIDKey].CopyTo(structUsers, 0);
                        }

                        structUsers[countUsers] = FillUserInfo_BIOSTATION_2("add", userID, userName, userPwd,
                                fingerprints, fingerChecksum1, fingerChecksum2,
                                adminLevel, securityLevel, sd, ed,
                                duress1, duress2, authMode, accessGroup, cardType, cardID, cardCustom);

                        templatesBuffer[countUsers] = m_TemplateData;
                        int[] templatesCount = templatesUsersCountByDeviceId.ContainsKey(deviceIDKey) ? templatesUsersCountByDeviceId[deviceIDKey] : new Int32[USERS_BUFFER_MAX_SIZE];
                        templatesCount[countUsers] = fingerprints;
                        templatesUsersCountByDeviceId[deviceIDKey] = templatesCount;
                        countUsers++;
                    }

                    // Writes the updated arrays and count back to either the duress or the normal
                    // dictionaries. It uses the same type-and-card test as the branches above, so
                    // the set that was extended is the one stored.
                    if ((((m_DeviceType[ii] == BS_DEVICE_BIOENTRY_PLUS) || (m_DeviceType[ii] == BS_DEVICE_BIOENTRY_W)) && isDuressCard)
                        || ((m_DeviceType[ii] == BS_DEVICE_BIOSTATION) && isDuressCard))
                    {
                        usersDuressBufferByDeviceId[deviceIDKey] = structDuressUsers;
                        usersDuressCountByDeviceId[deviceIDKey] = countDuressUsers;
                        templatesDuressBufferByDeviceId[deviceIDKey] = templatesDuressBuffer;
                    }
                    else
                    {
                        usersBufferByDeviceId[deviceIDKey] = structUsers;
                        usersCountByDeviceId[deviceIDKey] = countUsers;
                        templatesBufferByDeviceId[deviceIDKey] = templatesBuffer;
                    }
                } // if ii>-1
            } // One Device in the list
            // msg_error stays "" on this path, so callers get "" whenever every device ID parsed.
            return msg_error;
        } // AllDevices_AddTemplate

        /// <summary>
        /// Builds count instances of a marshalled struct type from zeroed unmanaged memory. Array
        /// and string fields therefore come back allocated at their marshalled sizes with zero
        /// contents instead of null. One block of count × size bytes is used and freed before
        /// returning; for example, 3000 headers of 100 bytes need 300000 bytes during the call.
        /// </summary>
        public static T[] AllocateStructureArray<T>(int count)
        {
            T[] arr = new T[count];
            int rawdatasize = Marshal.SizeOf(typeof(T));
            byte[] rawdata = new byte[rawdatasize * count];
            Array.Clear(rawdata, 0, rawdata.Length);
            IntPtr pnt = Marshal.AllocHGlobal(rawdatasize * count);
            IntPtr ptr = pnt;
            Marshal.Copy(rawdata, 0, pnt, rawdatasize * count);
            for (int i = 0; i < count; i++)
            {
                arr[i] = (T)Marshal.PtrToStructure(ptr, typeof(T));
                ptr = (IntPtr)((long)ptr + rawdatasize);
            }
            Marshal.FreeHGlobal(pnt);
            return arr;
        }

        /// <summary>
        /// Batch enrol users and associated templates on device
        /// </summary>
        /// <param name="deviceID">The device, to enrol users and templates on</param>
        /// <returns></returns>
        public string Upload(uint deviceID)
        {
            // Sends everything queued for one device. Queued deletions run first through
            // Users_Clear, then duress-card users and normal users go out in 64-user batches,
            // using the SDK call for the device's type. The per-device buffers are emptied
            // whatever the result. On success it returns "BS_SDK_SUCCESS;users;deletion
            // text;duress users", for example "BS_SDK_SUCCESS;70;Users_Clear: Deleting 2 users
            // ;5"; otherwise it returns error text.
            int result = 0;
            String msg_error = "";

            uint deviceIDKey = deviceID;
            String additionalInfo = "";

            // The last matching slot wins. With no match nothing is sent, and the buffers below
            // are still discarded.
            int ii = -1;
            for (int i = 0; i < m_NumOfDevice; i++)
            {
                if (m_DeviceID[i] == Convert.ToInt64(deviceID))
                {
                    ii = i;
                }
            }
            int countUsers = 0;
            int countDuressUsers = 0;
            string deletedUsers = "";
            if (ii > -1)
            {
                countUsers = !usersCountByDeviceId.ContainsKey(deviceIDKey) ? 0 : usersCountByDeviceId[deviceIDKey];
                byte[][] templatesBuffer = templatesBufferByDeviceId.ContainsKey(deviceIDKey) ? templatesBufferByDeviceId[deviceIDKey] : new byte[USERS_BUFFER_MAX_SIZE*2][];
                countDuressUsers = !usersDuressCountByDeviceId.ContainsKey(deviceIDKey) ? 0 : usersDuressCountByDeviceId[deviceIDKey];
                byte[][] templatesDuressBuffer = templatesDuressBufferByDeviceId.ContainsKey(deviceIDKey) ? templatesDuressBufferByDeviceId[deviceIDKey] : new byte[USERS_BUFFER_MAX_SIZE*2][];

                // The queue size is read before Users_Clear empties it, so the message shows how
                // many IDs were queued. Users_Clear's own return, "" or error text, is appended.
                Hashtable usersToClear = !usersToClearByDeviceId.ContainsKey(deviceID) ? new Hashtable() : usersToClearByDeviceId[deviceID];
                deletedUsers = "Users_Clear: Deleting " + usersToClear.Count + " users " + Users_Clear(deviceID);
                if ((m_DeviceType[ii] == BS_DEVICE_BIOENTRY_PLUS) ||
                    (m_DeviceType[ii] == BS_DEVICE_BIOLITE_N) ||
                    (m_DeviceType[ii] == BS_DEVICE_BIOSTATION_XPASS) ||
                    (m_DeviceType[ii] == BS_DEVICE_XPASS_SLIM) ||
                    (m_DeviceType[ii] == BS_DEVICE_BIOENTRY_W))
                {
                    // Set the Device ID at the beginning
                    BS_SetDeviceID(m_DeviceHandle[ii], m_DeviceID[ii], m_DeviceType[ii]);

                    // Duress users go first. The normal batch is sent only while result is still
                    // 0, which also holds when there were no duress users.
                    if (countDuressUsers > 0)
                    {
                        result = enrollMultipleUsers(m_DeviceHandle[ii], deviceID, countDuressUsers, Marshal.SizeOf(typeof(BEUserHdr_DuressCard)), "BS_EnrollMultipleUserBEPlus", true);
                        additionalInfo = "#DURESS";
                    }
                    if (result == 0) //Don't execute it when there was an error previously, normaly is just one call, depends on implementation of firmware
                    {
                        result = enrollMultipleUsers(m_DeviceHandle[ii], deviceID, countUsers, Marshal.SizeOf(typeof(BEUserHdr)), "BS_EnrollMultipleUserBEPlus", false);
                    }
                    additionalInfo += "#BEPLUS/BIOLITE/XPASS/XPASS_SLIM/BIOENTRY_W";
                }
                else if (m_DeviceType[ii] == BS_DEVICE_BIOSTATION)
                {
                    // Set the Device ID at the beginning
                    BS_SetBiostationID(m_DeviceHandle[ii], (int)m_DeviceID[ii]);

                    if (countDuressUsers > 0)
                    {
                        result = enrollMultipleUsers(m_DeviceHandle[ii], deviceID, countDuressUsers, Marshal.SizeOf(typeof(BSUserHdrEx_DuressCard)), "BS_EnrollMultipleUserEx", true);
                        additionalInfo = "#DURESS";
                    }
                    if (result == 0) //Don't execute it when there was an error previously, normaly is just one call, depends on implementation of firmware
                    {
                        result = enrollMultipleUsers(m_DeviceHandle[ii], deviceID, countUsers, Marshal.SizeOf(typeof(BSUserHdrEx)), "BS_EnrollMultipleUserEx", false);
                    }
                    additionalInfo += "#BIO-STATION";
                }
                else if (m_DeviceType[ii] == BS_DEVICE_XSTATION)
                {
                    // XSTATION and BIOSTATION_T2 send only the normal buffer.
                    result = enrollMultipleUsers(m_DeviceHandle[ii], deviceID, countUsers, Marshal.SizeOf(typeof(XSUserHdr)), "BS_EnrollMultipleUserXStation", false);
                    additionalInfo = "#XSTATION";
                }else if (m_DeviceType[ii] == BS_DEVICE_BIOSTATION_T2)
                {
                    result = enrollMultipleUsers(m_DeviceHandle[ii], deviceID, countUsers, Marshal.SizeOf(typeof(BS2UserHdr)), "BS_EnrollMultipleUserBioStation2", false);
                    additionalInfo = "#BS2";
                }
            }
            
            // Buffers and counts are cleared even when enrolment failed, so users from a failed
            // upload must be queued again with AllDevices_AddTemplate. The finger-count arrays are
            // kept, but the next queue overwrites their slots from 0 on.
            usersBufferByDeviceId.Remove(deviceID); //Remove old users (including the ones that we just deleted if there were any) cleaning the temp memory
            usersDuressBufferByDeviceId.Remove(deviceID);
            templatesBufferByDeviceId.Remove(deviceID);
            templatesDuressBufferByDeviceId.Remove(deviceID);
            usersCountByDeviceId[deviceIDKey] = 0;
            usersDuressCountByDeviceId[deviceIDKey] = 0;

            if (result != 0)
            {
                // A result of -304 also resets the device through BS_Reset and reports that call's
                // result. result is nonzero only after a slot was found, so ii is a valid index
                // here.
                if (result == -304)
                {
                    int sdkresult = BS_Reset(m_DeviceHandle[ii]);
                    msg_error += ErrorMessage(result, "\nCan't enroll users at UPLOAD, RESTARTING DEVICE [" + m_DeviceID[ii] + additionalInfo + "], restart result: " + sdkresult);
                }
                else
                {
                    msg_error += ErrorMessage(result, "\nCan't enroll users at UPLOAD [" + m_DeviceID[ii] + additionalInfo + "]");
                }
            }
            else
            {
                msg_error = "BS_SDK_SUCCESS;" + countUsers + ";" + deletedUsers + ";" + countDuressUsers;
            }
            return msg_error;
        }

        /// <summary>
        /// Sends numOfUser buffered headers in batches of at most 64. Each batch marshals its boxed
        /// headers back to back into one unmanaged block, sums their finger counts, builds the
        /// template array with getTemplates and calls the SDK function named by enrollFunction. The
        /// loop stops after the first nonzero result; batches already sent stay on the device. For
        /// example, 150 users go as 64, 64 and 22, with numOfUsersLeft going 150, 86, 22, −42.
        /// </summary>
        public int enrollMultipleUsers(int deviceHandle, uint deviceIDKey, int numOfUser, int sizeOfUserType, string enrollFunction, bool isDuress)
        {
            int result = 0;
            int numOfUsersLeft = numOfUser;
            int enrolledNumberOfUsers = 0;
            IntPtr userStruct = System.IntPtr.Zero;
            // isDuress selects which buffer set, headers and finger counts, is read.
            Dictionary<uint, object[]> usersBufferByUsersByDevice = isDuress ? usersDuressBufferByDeviceId : usersBufferByDeviceId;
            Dictionary<uint, int[]> templatesUsersCountByDeviceToCheck = isDuress ? templatesUsersDuressCountByDeviceId : templatesUsersCountByDeviceId;

            while (numOfUsersLeft > 0 && result == 0)
            {
                //Is there still more to process or exactly 64 to process
                int numOfUserPerCallF = ((numOfUsersLeft >= 64) ? 64 : numOfUsersLeft); //At most 64 users per call
                
                //User Header to process
                userStruct = Marshal.AllocHGlobal(numOfUserPerCallF * sizeOfUserType);
                IntPtr currentUserStruct = userStruct;

                int numberOfTemplatesToProcess = 0;
                for (int userIndex = enrolledNumberOfUsers; userIndex < enrolledNumberOfUsers + numOfUserPerCallF; userIndex++)
                {
                    // Headers are read from index enrolledNumberOfUsers on, so the second batch
                    // starts at user 64.
                    Marshal.StructureToPtr(usersBufferByUsersByDevice[deviceIDKey][userIndex], currentUserStruct, true);
                    currentUserStruct = (IntPtr)((long)currentUserStruct + sizeOfUserType);

                    // Just count how many buffer are we going to send
                    numberOfTemplatesToProcess += templatesUsersCountByDeviceToCheck[deviceIDKey][userIndex];
                }

                // An unknown function name sends nothing and leaves result at 0, so the loop
                // simply moves on.
                switch (enrollFunction)
                {
                    case "BS_EnrollMultipleUserBEPlus":
                        byte[] templatesArray = getTemplates(deviceIDKey, numberOfTemplatesToProcess, enrolledNumberOfUsers, numOfUserPerCallF, isDuress);
                        result = BS_EnrollMultipleUserBEPlus(deviceHandle, numOfUserPerCallF, userStruct, templatesArray);
                        break;
                    case "BS_EnrollMultipleUserEx":
                        byte[] templatesArrayEx = getTemplates(deviceIDKey, numberOfTemplatesToProcess, enrolledNumberOfUsers, numOfUserPerCallF, isDuress);
                        result = BS_EnrollMultipleUserEx(deviceHandle, numOfUserPerCallF, userStruct, templatesArrayEx);
                        break;
                    case "BS_EnrollMultipleUserXStation":
                        byte[] templatesArrayXStation = getTemplates(deviceIDKey, numberOfTemplatesToProcess, enrolledNumberOfUsers, numOfUserPerCallF, isDuress);
                        // The XStation call takes headers only; the template array is built but
                        // not passed.
                        result = BS_EnrollMultipleUserXStation(deviceHandle, numOfUserPerCallF, userStruct);
                        break;
                    case "BS_EnrollMultipleUserBioStation2":
                        byte[] templatesArrayBioStation2 = getTemplates(deviceIDKey, numberOfTemplatesToProcess, enrolledNumberOfUsers, numOfUserPerCallF, isDuress);
                        result = BS_EnrollMultipleUserBioStation2(deviceHandle, numOfUserPerCallF, userStruct, templatesArrayBioStation2);
                        break;
                }

                numOfUsersLeft -= 64;
                enrolledNumberOfUsers += numOfUserPerCallF;
                // The unmanaged block is freed after each batch.
                Marshal.FreeHGlobal(userStruct);
            }
            return result;
        }

        /// <summary>
        /// Concatenates the template blocks of users [numOfEnrolledUsers, numOfEnrolledUsers +
        /// numOfUserToEnroll) into one array of TEMPLATE_SIZE × 2 × numberOfTemplates bytes. For
        /// example, users with 2, 1 and 2 fingers give 5 × 768 = 3840 bytes, with blocks at offsets
        /// 0, 1536 and 2304. The sizes agree because each stored block holds 768 bytes per finger.
        /// </summary>
        public byte[] getTemplates(uint deviceIDKey, int numberOfTemplates, int numOfEnrolledUsers, int numOfUserToEnroll, bool isDuress)
        {
            Dictionary<uint, byte[][]> templatesBufferByUsersByDevice = isDuress ? templatesDuressBufferByDeviceId : templatesBufferByDeviceId;
            byte[][] templatesBuffer = templatesBufferByUsersByDevice.ContainsKey(deviceIDKey) ? templatesBufferByUsersByDevice[deviceIDKey] : new byte[USERS_BUFFER_MAX_SIZE*2][];
            int offset = 0;
            byte[] templatesArray = new byte[TEMPLATE_SIZE * 2 * numberOfTemplates];
            for (int userIndex = numOfEnrolledUsers; userIndex < (numOfEnrolledUsers + numOfUserToEnroll); userIndex++)
            {
                Buffer.BlockCopy(templatesBuffer[userIndex], 0, templatesArray, offset, Buffer.ByteLength(templatesBuffer[userIndex]));
                offset += Buffer.ByteLength(templatesBuffer[userIndex]);
            }
            return templatesArray;
        }

        /// <summary>
        /// Lists the user IDs stored on one device, each divided by 10, deduplicated and joined
        /// with ';'. For example, stored IDs 12340, 12341 and 5670 give "1234;567". The division
        /// mirrors Users_Clear, which deletes ID × 10 through ID × 10 + 9. Types not handled below
        /// give "".
        /// </summary>
        public string DeviceGetUserIds(uint deviceID)
        {
            int result = 0;
            int filledNumOfUser = 0;
            int numberOfTemplate = 0;
            List<string> operatedUserID = new List<string>();

            long checkUserID = 0;

            string userIDs = "";

            Int32 connected = -1;

            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "DeviceGetUserIds::" + result2;

            switch (m_DeviceType[connected])
            {
                case BS_DEVICE_BIOENTRY_PLUS:
                case BS_DEVICE_BIOLITE_N:
                case BS_DEVICE_BIOSTATION_XPASS:
                case BS_DEVICE_XPASS_SLIM:
                case BS_DEVICE_BIOENTRY_W:
                    // The user count sizes the unmanaged buffer for the full header read that
                    // follows.
                    result = BS_GetUserDBInfo(m_DeviceHandle[connected], ref filledNumOfUser, ref numberOfTemplate);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "Can't get user info for deviceID=" + deviceID);
                    }
                    BEUserHdr[] userDataTemp = new BEUserHdr[filledNumOfUser];
                    IntPtr userStruct3 = Marshal.AllocHGlobal(filledNumOfUser * Marshal.SizeOf(typeof(BEUserHdr)));
                    result = BS_GetAllUserInfoBEPlus(m_DeviceHandle[connected], userStruct3, ref filledNumOfUser);
                    // -306 is accepted like 0; any other code frees the buffer and returns error
                    // text.
                    if (result != 0 && result != -306)
                    {
                        Marshal.FreeHGlobal(userStruct3);
                        return ErrorMessage(result, "Cannot get user header info on deviceID=" + deviceID);
                    }
                    
                    for (int i = 0; i < filledNumOfUser; i++)
                    {
                        userDataTemp[i] = (BEUserHdr)Marshal.PtrToStructure(new IntPtr(userStruct3.ToInt64() + (i * Marshal.SizeOf(typeof(BEUserHdr)))), typeof(BEUserHdr));
                        // Integer division drops the last digit, so several stored IDs can map to
                        // one entry.
                        checkUserID = Convert.ToInt64(userDataTemp[i].userID.ToString()) / 10;
                        // List.Contains keeps only the first occurrence. The check is linear, so
                        // the loop costs quadratic time in the number of users.
                        if (operatedUserID.Contains(checkUserID.ToString()))
                        {
                        }
                        else
                        {
                            operatedUserID.Add(checkUserID.ToString());
                        }
                    }
                    Marshal.FreeHGlobal(userStruct3);
                break;
                case BS_DEVICE_BIOSTATION:
                    // Same sequence as above, with the BIOSTATION header type and its full-read
                    // call.
                    result = BS_GetUserDBInfo(m_DeviceHandle[connected], ref filledNumOfUser, ref numberOfTemplate);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "Can't get user info for deviceID=" + deviceID);
                    }
                    BSUserHdrEx[] userDataTemp2 = new BSUserHdrEx[filledNumOfUser];
                    IntPtr userStruct4 = Marshal.AllocHGlobal(filledNumOfUser * Marshal.SizeOf(typeof(BSUserHdrEx)));
                    result = BS_GetAllUserInfoEx(m_DeviceHandle[connected], userStruct4, ref filledNumOfUser);
                    if (result != 0 && result != -306)
                    {
                        Marshal.FreeHGlobal(userStruct4);
                        return ErrorMessage(result, "Cannot get user header info on deviceID=" + deviceID);
                    }

                    for (int i = 0; i < filledNumOfUser; i++)
                    {
                        userDataTemp2[i] = (BSUserHdrEx)Marshal.PtrToStructure(new IntPtr(userStruct4.ToInt64() + (i * Marshal.SizeOf(typeof(BSUserHdrEx)))), typeof(BSUserHdrEx));
                        checkUserID = Convert.ToInt64(userDataTemp2[i].ID.ToString()) / 10;
                        if (operatedUserID.Contains(checkUserID.ToString()))
                        {
                        }
                        else
                        {
                            operatedUserID.Add(checkUserID.ToString());
                        }
                    }
                    Marshal.FreeHGlobal(userStruct4);
                break;
                case BS_DEVICE_XSTATION:
                    // Same sequence with the XSTATION header type.
                    result = BS_GetUserDBInfo(m_DeviceHandle[connected], ref filledNumOfUser, ref numberOfTemplate);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "Can't get user info for deviceID=" + deviceID);
                    }
                    XSUserHdr[] userDataTemp3 = new XSUserHdr[filledNumOfUser];
                    IntPtr userStruct5 = Marshal.AllocHGlobal(filledNumOfUser * Marshal.SizeOf(typeof(XSUserHdr)));
                    result = BS_GetAllUserInfoXStation(m_DeviceHandle[connected], userStruct5, ref filledNumOfUser);
                    if (result != 0 && result != -306)
                    {
                        Marshal.FreeHGlobal(userStruct5);
                        return ErrorMessage(result, "Cannot get user header info on deviceID=" + deviceID);
                    }

                    for (int i = 0; i < filledNumOfUser; i++)
                    {
                        userDataTemp3[i] = (XSUserHdr)Marshal.PtrToStructure(new IntPtr(userStruct5.ToInt64() + (i * Marshal.SizeOf(typeof(XSUserHdr)))), typeof(XSUserHdr));
                        checkUserID = Convert.ToInt64(userDataTemp3[i].ID.ToString()) / 10;
                        if (operatedUserID.Contains(checkUserID.ToString()))
                        {
                        }
                        else
                        {
                            operatedUserID.Add(checkUserID.ToString());
                        }
                    }
                    Marshal.FreeHGlobal(userStruct5);
                break;
                case BS_DEVICE_BIOSTATION_T2:
                    // Same sequence with the BIOSTATION_T2 header type.
                    result = BS_GetUserDBInfo(m_DeviceHandle[connected], ref filledNumOfUser, ref numberOfTemplate);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "Can't get user info for deviceID=" + deviceID);
                    }
                    BS2UserHdr[] userData6 = new BS2UserHdr[filledNumOfUser];
                    IntPtr userStruct6 = Marshal.AllocHGlobal(filledNumOfUser * Marshal.SizeOf(typeof(BS2UserHdr)));
                    result = BS_GetAllUserInfoBioStation2(m_DeviceHandle[connected], userStruct6, ref filledNumOfUser);
                    if (result != 0 && result != -306)
                    {
                        Marshal.FreeHGlobal(userStruct6);
                        return ErrorMessage(result, "Cannot get user header info on deviceID=" + deviceID);
                    }

                    for (int i = 0; i < filledNumOfUser; i++)
                    {
                        userData6[i] = (BS2UserHdr)Marshal.PtrToStructure(new IntPtr(userStruct6.ToInt64() + (i * Marshal.SizeOf(typeof(BS2UserHdr)))), typeof(BS2UserHdr));
                        checkUserID = Convert.ToInt64(userData6[i].ID.ToString()) / 10;
                        if (operatedUserID.Contains(checkUserID.ToString()))
                        {
                        }
                        else
                        {
                            operatedUserID.Add(checkUserID.ToString());
                        }
                    }
                    Marshal.FreeHGlobal(userStruct6);
                break;
                case BS_DEVICE_FSTATION:
                    // FSTATION devices use FSUserHdrEx and their own full-read call, but the
                    // buffer size still comes from BS_GetUserDBInfo.
                    result = BS_GetUserDBInfo(m_DeviceHandle[connected], ref filledNumOfUser, ref numberOfTemplate);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "Can't get user info for deviceID=" + deviceID);
                    }
                    FSUserHdrEx[] userData7 = new FSUserHdrEx[filledNumOfUser];
                    IntPtr userStruct7 = Marshal.AllocHGlobal(filledNumOfUser * Marshal.SizeOf(typeof(FSUserHdrEx)));
                    result = BS_GetAllUserInfoFStationEx(m_DeviceHandle[connected], userStruct7, ref filledNumOfUser);
                    if (result != 0 && result != -306)
                    {
                        Marshal.FreeHGlobal(userStruct7);
                        return ErrorMessage(result, "Cannot get user header info on deviceID=" + deviceID);
                    }

                    for (int i = 0; i < filledNumOfUser; i++)
                    {
                        userData7[i] = (FSUserHdrEx)Marshal.PtrToStructure(new IntPtr(userStruct7.ToInt64() + (i * Marshal.SizeOf(typeof(FSUserHdrEx)))), typeof(FSUserHdrEx));
                        checkUserID = Convert.ToInt64(userData7[i].ID.ToString()) / 10;
                        if (operatedUserID.Contains(checkUserID.ToString()))
                        {
                        }
                        else
                        {
                            operatedUserID.Add(checkUserID.ToString());
                        }
                    }
                    Marshal.FreeHGlobal(userStruct7);
                    break;
            }
            userIDs = String.Join(";", operatedUserID.ToArray());

            return userIDs;
        }

        /// <summary>
        /// Takes a slot index, not a device ID, and expects that slot's socket to be open already;
        /// it does not connect. Returns "users|templates|id~fingers^id~fingers", for example
        /// "2|4|12340~2^12350~2". Types without a branch below, such as FSTATION, give
        /// "users|templates|" with an empty list.
        /// </summary>
        public string Device_GetInfo(int i)
        {
            Int32
                numusers = 0,
                numtemplates = 0,
                numresults = 0;
            string result;
            result = "";

            SetDevice_Focus((uint)i);
            Int32 retValue;

            // The counts from BS_GetUserDBInfo size the buffer; numresults is filled by the full
            // read and drives the loop.
            retValue = BS_GetUserDBInfo(m_DeviceHandle[i], ref numusers, ref numtemplates);
            if (retValue != 0)
                return ErrorMessage(retValue, "Can't get user DB info for [" + m_DeviceID[i] + "]");

            if (     m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS 
                 || m_DeviceType[i] == BS_DEVICE_BIOLITE_N
                 || m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS
                 || m_DeviceType[i] == BS_DEVICE_XPASS_SLIM
                 || m_DeviceType[i] == BS_DEVICE_BIOENTRY_W)
            {
                BEUserHdr[] udata = new BEUserHdr[numusers];
                IntPtr ptr = Marshal.AllocHGlobal(numusers * Marshal.SizeOf(typeof(BEUserHdr)));
                retValue = BS_GetAllUserInfoBEPlus(m_DeviceHandle[i], ptr, ref numresults);
                // -306 is accepted like 0; other codes free the buffer and return error text.
                if (retValue != 0 && retValue != -306)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(retValue, "Can't get user DB info for [" + m_DeviceID[i] + "]");
                }
                for (int j = 0; j < numresults; j++)
                {
                    udata[j] = (BEUserHdr)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + (j * Marshal.SizeOf(typeof(BEUserHdr)))), typeof(BEUserHdr));
                    // Entries are joined with '^', and each ID is joined to its finger count with
                    // '~'.
                    result += (result == "" ? "" : "^") + udata[j].userID + "~" + udata[j].numOfFinger;
                }
                Marshal.FreeHGlobal(ptr);
            }
            else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION)
            {
                BSUserHdrEx[] udata = new BSUserHdrEx[numusers];
                IntPtr ptr = Marshal.AllocHGlobal(numusers * Marshal.SizeOf(typeof(BSUserHdrEx)));
                retValue = BS_GetAllUserInfoEx(m_DeviceHandle[i], ptr, ref numresults);
                if (retValue != 0 && retValue != -306)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(retValue, "Can't get user DB info for [" + m_DeviceID[i] + "]");
                }
                for (int j = 0; j < numresults; j++)
                {
                    udata[j] = (BSUserHdrEx)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + (j * Marshal.SizeOf(typeof(BSUserHdrEx)))), typeof(BSUserHdrEx));
                    result += (result == "" ? "" : "^") + udata[j].ID + "~" + udata[j].numOfFinger;
                }
                Marshal.FreeHGlobal(ptr);
            }
            else if (m_DeviceType[i] == BS_DEVICE_XSTATION)
            {
                XSUserHdr[] udata = new XSUserHdr[numusers];
                IntPtr ptr = Marshal.AllocHGlobal(numusers * Marshal.SizeOf(typeof(XSUserHdr)));
                retValue = BS_GetAllUserInfoXStation(m_DeviceHandle[i], ptr, ref numresults);
                if (retValue != 0 && retValue != -306)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(retValue, "Can't get user DB info for [" + m_DeviceID[i] + "]");
                }
                for (int j = 0; j < numresults; j++)
                {
                    udata[j] = (XSUserHdr)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + (j * Marshal.SizeOf(typeof(XSUserHdr)))), typeof(XSUserHdr));
                    result += (result == "" ? "" : "^") + udata[j].ID + "~" + udata[j].numOfFinger;
                }
                Marshal.FreeHGlobal(ptr);
            }
            else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION_T2)
            {
                BS2UserHdr[] udata = new BS2UserHdr[numusers];
                IntPtr ptr = Marshal.AllocHGlobal(numusers * Marshal.SizeOf(typeof(BS2UserHdr)));
                retValue = BS_GetAllUserInfoBioStation2(m_DeviceHandle[i], ptr, ref numresults);
                if (retValue != 0 && retValue != -306)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(retValue, "Can't get user DB info for [" + m_DeviceID[i] + "]");
                }
                for (int j = 0; j < numresults; j++)
                {
                    udata[j] = (BS2UserHdr)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + (j * Marshal.SizeOf(typeof(BS2UserHdr)))), typeof(BS2UserHdr));
                    result += (result == "" ? "" : "^") + udata[j].ID + "~" + udata[j].numOfFinger;
                }
                Marshal.FreeHGlobal(ptr);
            }
            return
                numusers
            + "|"
            + numtemplates
            + "|"
            + result
            ;
        }

        #region PRIVATE AND PUBLIC HELPER FUNCTIONS
        /// <summary>
        /// Builds a BIOSTATION user header from the form fields. Text is copied character by
        /// character into fixed arrays: at most 17 password and 33 name characters, with the rest
        /// dropped. Checksums are set only for "add". Numeric fields are shifted: admin level 1
        /// becomes 240 and anything else 241, and security level gets + 260, so 2 becomes 262. Card
        /// ID and access mask are read as hex and the custom ID as decimal; bad text falls back to
        /// 0 or to all bits set.
        /// </summary>
        private BSUserHdrEx FillUserInfo_BIOSTATION(
                String operation,
                UInt32 userID, String userName, String userPwd,
                int fingerprints, int fingerChecksum1, int fingerChecksum2,
                int adminLevel, int securityLevel, String startDate, String expiryDate,
                byte duress1, byte duress2, UInt16 authMode, String accessGroup, byte cardType, String cardID, String cardCustom)
        {
            {
                BSUserHdrEx w;

                w = new BSUserHdrEx();

                // Filling user information
                w.checksum = new UInt16[5];
                w.name = new char[33];
                w.department = new byte[33];
                w.password = new char[17];
                char[] passwordPtr = userPwd.ToCharArray();
                for (int i = 0; i < userPwd.Length; i++)
                    if (i < 17)
                        w.password[i] = passwordPtr[i];

                char[] namePtr = userName.ToCharArray();
                for (int i = 0; i < userName.Length; i++)
                    if (i < 33)
                        w.name[i] = namePtr[i];

                w.authLimitCount = 0;
                w.timedAntiPassback = 0;
                w.disabled = 0;
                w.statusMask = 0;
                w.numOfFinger = (UInt16)fingerprints;

                if (operation == "add")
                {
                    // Checksums are narrowed to 16 bits, so 70000 becomes 4464 (70000 − 65536).
                    w.checksum[0] = (UInt16)fingerChecksum1;
                    w.checksum[1] = (UInt16)fingerChecksum2;
                }

                w.ID = userID;

                w.adminLevel = (UInt16)(adminLevel == 1 ? 240 : 241);
                w.securityLevel = (UInt16)(securityLevel + 260);

                String[] arr1 = startDate.Split(new char[] { '/' });
                String[] arr2 = expiryDate.Split(new char[] { '/' });

                // Dates use "day/month/year" order with '/', as in AllDevices_AddFaceTemplate.
                DateTime startTime = new DateTime(Convert.ToInt16(arr1[2]),
                        Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[0]));
                DateTime expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                        Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[0]));
                w.startDateTime = (uint)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
                w.expireDateTime = (uint)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);

                // Bit 0 marks the first finger as duress and bit 1 the second; both flags together
                // give 3.
                w.duressMask = 0;
                if (duress1 == 1)
                    w.duressMask |= 1;
                if (duress2 == 1)
                    w.duressMask |= 2;
                // Same mapping as face enrolment: 0 stays 0, and any other mode becomes authMode +
                // 1019, so 5 becomes 1024.
                if (authMode == 0)
                    w.authMode = 0;
                else
                    w.authMode = (UInt16)((authMode + 1020) - 1);

                // Duress Card
                w.bypassCard = cardType;

                // Card ID
                try
                {
                    w.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
                }
                catch (System.Exception e)
                {
                    w.cardID = 0;
                }

                // CardCustom
                try
                {
                    // The custom ID is decimal here: "42" gives 42, while hex text such as "2A"
                    // fails and gives 0.
                    w.customID = Int32.Parse(cardCustom);
                }
                catch (System.Exception e)
                {
                    w.customID = 0;
                }

                w.version = 19;
                // Setting the access group
                try
                {
                    // "FF" gives 0xFF; text that does not parse gives 0xFFFFFFFF.
                    w.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
                }
                catch (System.Exception e)
                {
                    w.accessGroupMask = 0xFFFFFFFF;
                }
                return w;
            }

        } // FillUserInfo_BIOSTATION

        /// <summary>
        /// Builds the same header as FillUserInfo_BIOSTATION, but in the duress-card layout, with
        /// duressCard set to 1 when cardDuress is true and 0 otherwise. The other fields follow the
        /// same rules.
        /// </summary>
        private BSUserHdrEx_DuressCard FillUserInfo_BIOSTATIONE_DuressCard(
                String operation,
                UInt32 userID, String userName, String userPwd,
                int fingerprints, int fingerChecksum1, int fingerChecksum2,
                int adminLevel, int securityLevel, String startDate, String expiryDate,
                byte duress1, byte duress2, UInt16 authMode, String accessGroup, byte cardType, String cardID, String cardCustom, Boolean cardDuress)
        {
            BSUserHdrEx_DuressCard w;

            w = new BSUserHdrEx_DuressCard();

            // Filling user information
            w.checksum = new UInt16[5];
            w.name = new char[33];
            w.department = new byte[33];
            w.password = new char[17];
            char[] passwordPtr = userPwd.ToCharArray();
            for (int i = 0; i < userPwd.Length; i++)
                if (i < 17)
                    w.password[i] = passwordPtr[i];

            char[] namePtr = userName.ToCharArray();
            for (int i = 0; i < userName.Length; i++)
                if (i < 33)
                    w.name[i] = namePtr[i];

            w.duressCard = (byte)((cardDuress)?1:0);
            w.authLimitCount = 0;
            w.timedAntiPassback = 0;
            w.disabled = 0;
            w.statusMask = 0;
            w.numOfFinger = (UInt16)fingerprints;

            if (operation == "add")
            {
                w.checksum[0] = (UInt16)fingerChecksum1;
                w.checksum[1] = (UInt16)fingerChecksum2;
            }

            w.ID = userID;

            w.adminLevel = (UInt16)(adminLevel == 1 ? 240 : 241);
            w.securityLevel = (UInt16)(securityLevel + 260);

            String[] arr1 = startDate.Split(new char[] { '/' });
            String[] arr2 = expiryDate.Split(new char[] { '/' });

            DateTime startTime = new DateTime(Convert.ToInt16(arr1[2]),
                    Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[0]));
            DateTime expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                    Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[0]));
            w.startDateTime = (uint)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
            w.expireDateTime = (uint)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);

            w.duressMask = 0;
            if (duress1 == 1)
                w.duressMask |= 1;
            if (duress2 == 1)
                w.duressMask |= 2;
            if (authMode == 0)
                w.authMode = 0;
            else
                w.authMode = (UInt16)((authMode + 1020) - 1);

            // Duress Card
            w.bypassCard = cardType;

            // Card ID
            try
            {
                w.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                w.cardID = 0;
            }

            // CardCustom
            try
            {
                w.customID = Int32.Parse(cardCustom);
            }
            catch (System.Exception e)
            {
                w.customID = 0;
            }

            w.version = 19;
            // Setting the access group
            try
            {
                w.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                w.accessGroupMask = 0xFFFFFFFF;
            }
            return w;
        } // FillUserInfo_BIOSTATIONE_DuressCard

        /// <summary>
        /// Builds an XSTATION user header. The name and department fields have 48 UTF-16 slots, but
        /// at most 33 name characters are copied; the password, at most 17 characters, is copied
        /// only when not empty. Admin level is 1 for input 1 and 0 otherwise, and security level
        /// gets + 260. No finger count or checksum is set here. The custom ID is decimal; card ID
        /// and access mask are hex.
        /// </summary>
        private XSUserHdr FillUserInfo_XSTATION(
                String operation,
                UInt32 userId, String userName, String userPwd,
                int fingerprints, int fingerChecksum1, int fingerChecksum2,
                int adminLevel, int securityLevel, String sd, String ed,
                byte duress1, byte duress2, UInt16 authMode, String accessGroup, byte cardType, String cardID, String cardCustom)
        {
            XSUserHdr user;
            user = new XSUserHdr();

            // The arrays are created here so no field marshals as null; their lengths bound the
            // text copied below.
            user.name = new UInt16[48];
            user.department = new UInt16[48];
            user.password = new UInt16[17];
            user.duress = new Byte[10];
            user.reserved = new Byte[2];
            user.fingerType = new Byte[10];
            user.reserved1 = new Byte[2];
            user.fingerChecksum = new uint[10];
            user.faceChecksum = new uint[BS_FST_MAX_FACE_TYPE];
            user.reserved2 = new uint[10];

            char[] namePtr = userName.ToCharArray();
            for (int i = 0; i < userName.Length; i++)
            {
                if (i < 33)
                    user.name[i] = namePtr[i];
            }

            if (!String.IsNullOrEmpty(userPwd))
            {
                char[] passwordPtr = userPwd.ToCharArray();
                for (int i = 0; i < userPwd.Length; i++)
                    if (i < 17)
                        user.password[i] = passwordPtr[i];
            }

            user.disabled = 0;
            user.statusMask = 0;
            user.ID = userId;
            user.adminLevel = (UInt16)(adminLevel == 1 ? 1 : 0);
            user.securityLevel = (UInt16)(securityLevel + 260);

            String[] arr1 = sd.Split(new char[] { '/' });
            String[] arr2 = ed.Split(new char[] { '/' });

            DateTime startTime = new DateTime(Convert.ToInt16(arr1[2]),
                    Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[0]));
            DateTime expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                    Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[0]));
            user.startDateTime = (uint)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
            user.expireDateTime = (uint)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);

            if (authMode == 0)
                user.authMode = 0;
            else
                user.authMode = (UInt16)((authMode + 1020) - 1);

            // Duress Card
            user.bypassCard = cardType;

            // Card
            try
            {
                user.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                user.cardID = 0;
            }

            // CardCustom
            try
            {
                user.customID = UInt32.Parse(cardCustom);
            }
            catch (System.Exception e)
            {
                user.customID = 0;
            }

            // Setting the access group
            try
            {
                user.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                user.accessGroupMask = 0xFFFFFFFF;
            }

            return user;
        } // FillUserInfo_XSTATION

        /// <summary>
        /// Builds a BIOSTATION_T2 header. Text and levels follow FillUserInfo_XSTATION, but the
        /// password is limited by its 16-element array. For "add", numOfFinger and the first two
        /// finger checksums are set, narrowed to 16 bits (70000 becomes 4464). The duress flags go
        /// to duress[0] and duress[1] as 0 or 1.
        /// </summary>
        private BS2UserHdr FillUserInfo_BIOSTATION_2(
                String operation,
                UInt32 userId, String userName, String userPwd,
                int fingerprints, int fingerChecksum1, int fingerChecksum2,
                int adminLevel, int securityLevel, String sd, String ed,
                byte duress1, byte duress2, UInt16 authMode, String accessGroup, byte cardType, String cardID, String cardCustom)
        {
            BS2UserHdr user;
            {
                user = new BS2UserHdr();

                user.name = new UInt16[48];
                user.department = new UInt16[48];
                user.password = new UInt16[16];
                user.duress = new Byte[10];
                user.reserved = new Byte[2];
                user.fingerType = new Byte[10];
                user.reserved1 = new Byte[2];
                user.fingerChecksum = new uint[10];
                user.faceChecksum = new uint[BS_FST_MAX_FACE_TYPE];
                user.reserved2 = new uint[10];

                char[] namePtr = userName.ToCharArray();
                for (int i = 0; i < userName.Length; i++)
                {
                    if (i < 33)
                        user.name[i] = namePtr[i];
                }

                if (!String.IsNullOrEmpty(userPwd))
                {
                    char[] passwordPtr = userPwd.ToCharArray();
                    // The bound is the array length, 16, so a longer password is cut after 16
                    // characters.
                    for (int i = 0; i < userPwd.Length; i++)
                        if (i < user.password.Length)
                            user.password[i] = passwordPtr[i];
                }

                user.disabled = 0;
                user.numOfFinger = (ushort)fingerprints;
                if (operation == "add")
                {
                    user.fingerChecksum[0] = (ushort)fingerChecksum1;
                    user.fingerChecksum[1] = (ushort)fingerChecksum2;
                }
                user.statusMask = 0;
                user.ID = userId;
                user.adminLevel = (UInt16)(adminLevel == 1 ? 1 : 0);
                user.securityLevel = (UInt16)(securityLevel + 260);

                String[] arr1 = sd.Split(new char[] { '/' });
                String[] arr2 = ed.Split(new char[] { '/' });

                DateTime startTime = new DateTime(Convert.ToInt16(arr1[2]),
                        Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[0]));
                DateTime expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                        Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[0]));
                user.startDateTime = (uint)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
                user.expireDateTime = (uint)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);

                user.duress[0] = 0;
                user.duress[1] = 0;
                if (duress1 == 1)
                    user.duress[0] = 1;
                if (duress2 == 1)
                    user.duress[1] = 1;

                if (authMode == 0)
                    user.authMode = 0;
                else
                    user.authMode = (UInt16)((authMode + 1020) - 1);

                // Duress Card
                user.bypassCard = cardType;

                // Card ID
                try
                {
                    user.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
                }
                catch (System.Exception e)
                {
                    user.cardID = 0;
                }

                // CardCustom
                try
                {
                    user.customID = UInt32.Parse(cardCustom);
                }
                catch (System.Exception e)
                {
                    user.customID = 0;
                }

                // Setting the access group
                try
                {
                    user.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
                }
                catch (System.Exception e)
                {
                    user.accessGroupMask = 0xFFFFFFFF;
                }
                return user;
            }
        } // FillUserInfo_BIOSTATION_2

        /// <summary>
        /// Builds the header for the BIOENTRY_PLUS group of types. Unlike the other builders, it
        /// keeps admin level, security level and authMode as given, with no offsets. It accepts
        /// dates as "year-month-day" with '-' or "day/month/year" with '/' and stores them as
        /// signed seconds. The password, at most 16 characters, is set only when not empty. The
        /// custom ID is decimal, narrowed to a byte.
        /// </summary>
        private BEUserHdr FillUserInfo_BE(
            String operation,
            UInt32 userID, String userName, String userPwd,
            int fingerprints, int fingerChecksum1, int fingerChecksum2,
            int adminLevel, int securityLevel, String startDate, String expiryDate,
            byte duress1, byte duress2, UInt16 authMode, String accessGroup, byte cardType, String cardID, String cardCustom)
        {
            BEUserHdr u;
            u = new BEUserHdr();

            u.fingerChecksum = new UInt16[2];
            u.isDuress = new byte[2];
            u.numOfFinger = (UInt16)fingerprints;
            if (operation == "add")
            {
                u.fingerChecksum[0] = (UInt16)fingerChecksum1;
                u.fingerChecksum[1] = (UInt16)fingerChecksum2;
            }
            if (!String.IsNullOrEmpty(userPwd))
            {
                u.password = new char[16];
                char[] passwordPtr = userPwd.ToCharArray();
                for (int i = 0; i < userPwd.Length; i++)
                    if (i < 16)
                        u.password[i] = passwordPtr[i];
            }

            u.userID = userID;

            u.adminLevel = (UInt16)adminLevel;
            u.securityLevel = (UInt16)securityLevel;

            String[] arr1;
            String[] arr2;
            DateTime startTime;
            DateTime expiryTime;

            // The '/' test looks at the start date only, so the expiry date must use the same
            // separator.
            if (startDate.IndexOf('/') == -1)
            {
                arr1 = startDate.Split(new char[] { '-' });
                arr2 = expiryDate.Split(new char[] { '-' });
                startTime = new DateTime(Convert.ToInt16(arr1[0]),
                        Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[2]));
                expiryTime = new DateTime(Convert.ToInt16(arr2[0]),
                        Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[2]));
            }else{
                arr1 = startDate.Split(new char[] { '/' });
                arr2 = expiryDate.Split(new char[] { '/' });
                startTime = new DateTime(Convert.ToInt16(arr1[2]),
                        Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[0]));
                expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                        Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[0]));
            }
            
            // Signed 32-bit seconds since 1970-01-01, using the same tick arithmetic as the other
            // builders but cast to int.
            u.startTime = (int)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
            u.expiryTime = (int)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
            
            u.isDuress[0] = duress1;
            u.isDuress[1] = duress2;
            u.opMode = authMode;


            // Duress Card
            u.cardFlag = cardType;

            // Card
            try
            {
                u.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                u.cardID = 0;
            }

            // CardCustom
            try
            {
                // The decimal value is cast to a byte, keeping its low 8 bits, so 300 becomes 44;
                // bad text gives 0.
                u.cardCustomID = (byte)Int32.Parse(cardCustom);
            }
            catch (System.Exception e)
            {
                u.cardCustomID = 0;
            }

            u.cardVersion = 19;
            u.disabled = 0;
            u.dualMode = 0;
            
            // Setting the access group
            try
            {
                u.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                u.accessGroupMask = 0xFFFFFFFF;
            }
            return u;
        } // FillUserInfo_BE

        /// <summary>
        /// Duress-card variant of FillUserInfo_BE. Every field follows the same rules, and
        /// duressCard is set to 1 or 0 from cardDuress.
        /// </summary>
        private BEUserHdr_DuressCard FillUserInfo_BE_DuressCard(
            String operation,
            UInt32 userID, String userName, String userPwd,
            int fingerprints, int fingerChecksum1, int fingerChecksum2,
            int adminLevel, int securityLevel, String startDate, String expiryDate,
            byte duress1, byte duress2, UInt16 authMode, String accessGroup, byte cardType, String cardID, String cardCustom, Boolean cardDuress)
        {
            BEUserHdr_DuressCard u;
            u = new BEUserHdr_DuressCard();

            u.fingerChecksum = new UInt16[2];
            u.isDuress = new byte[2];
            u.numOfFinger = (UInt16)fingerprints;
            if (operation == "add")
            {
                u.fingerChecksum[0] = (UInt16)fingerChecksum1;
                u.fingerChecksum[1] = (UInt16)fingerChecksum2;
            }
            if (!String.IsNullOrEmpty(userPwd))
            {
                u.password = new char[16];
                char[] passwordPtr = userPwd.ToCharArray();
                for (int i = 0; i < userPwd.Length; i++)
                    if (i < 16)
                        u.password[i] = passwordPtr[i];
            }

            u.userID = userID;

            u.adminLevel = (UInt16)adminLevel;
            u.securityLevel = (UInt16)securityLevel;

            String[] arr1;
            String[] arr2;
            DateTime startTime;
            DateTime expiryTime;

            // Same date rule as FillUserInfo_BE: no '/' in the start date means year-month-day
            // with '-'.
            if (startDate.IndexOf('/') == -1)
            {
                arr1 = startDate.Split(new char[] { '-' });
                arr2 = expiryDate.Split(new char[] { '-' });
                startTime = new DateTime(Convert.ToInt16(arr1[0]),
                        Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[2]));
                expiryTime = new DateTime(Convert.ToInt16(arr2[0]),
                        Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[2]));
            }
            else
            {
                arr1 = startDate.Split(new char[] { '/' });
                arr2 = expiryDate.Split(new char[] { '/' });
                startTime = new DateTime(Convert.ToInt16(arr1[2]),
                        Convert.ToInt16(arr1[1]), Convert.ToInt16(arr1[0]));
                expiryTime = new DateTime(Convert.ToInt16(arr2[2]),
                        Convert.ToInt16(arr2[1]), Convert.ToInt16(arr2[0]));
            }

            u.startTime = (int)((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
            u.expiryTime = (int)((expiryTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);

            u.isDuress[0] = duress1;
            u.isDuress[1] = duress2;
            u.opMode = authMode;
            u.duressCard = (byte)((cardDuress) ? 1:0);

            // Duress Card
            u.cardFlag = cardType;
            
            // Card
            try
            {
                u.cardID = UInt32.Parse(cardID, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                u.cardID = 0;
            }

            // CardCustom
            try
            {
                u.cardCustomID = (byte)Int32.Parse(cardCustom);
            }
            catch (System.Exception e)
            {
                u.cardCustomID = 0;
            }

            u.cardVersion = 19;
            u.disabled = 0;
            u.dualMode = 0;

            // Setting the access group
            try
            {
                u.accessGroupMask = UInt32.Parse(accessGroup, System.Globalization.NumberStyles.HexNumber);
            }
            catch (System.Exception e)
            {
                u.accessGroupMask = 0xFFFFFFFF;
            }
            return u;
        } // FillUserInfo_BE_DuressCard
        #endregion

        // -------------------------------------------------------------------
        private string ErrorMessage(int result, String details)
        {
            // Error text used throughout the class. Code 0 gives the details alone; any other code
            // gives "ERROR [code]: details", so -304 produces "ERROR [-304]: ...". Collect_All_TS
            // and Collect_All_AG recognise failures by the "ERR" prefix.
            string msg = result == 0 ? "" : "ERROR [" + System.Convert.ToString(result) + "]: ";
            msg += details;
            return msg;
        } // ErrorMessage

        public string Device_ClearAll_Logs(UInt32 i, UInt32 deviceID)
        {
            // Deletes with logCount 0, passing the slot argument through.
            return Device_ClearAll_Logs(i, deviceID, 0);
        }
        /// <summary>
        /// Connects if needed, focuses the slot and deletes the logs, leaving the SDK's deleted
        /// count in m_deletedCount. -104 counts as success, so a device with no logs still returns
        /// "".
        /// </summary>
        public string Device_ClearAll_Logs(UInt32 ii, UInt32 deviceID, int logCount)
        {
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_ClearAll_Logs::" + result2;
            SetDevice_Focus((uint)connected);
            m_deletedCount = 0;
            Int32 result;
            result = BS_DeleteAllLog(m_DeviceHandle[connected], logCount, ref m_deletedCount);
            if (result != 0)
                if(result != -104)//LOG_NOT_FOUND
                return ErrorMessage(result, "Cannot delete log records");
            return "";
        } // Device_ClearAll_Logs

        /// <summary>
        /// Deletes the text logs and then, for the four types with image logs, deletes those too
        /// with the same logCount, so m_deletedCount ends up holding the last call's count. -104
        /// counts as success in both steps.
        /// </summary>
        public string Device_Clear_Logs(UInt32 ii, UInt32 deviceID, int logCount)
        {
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_Clear_Logs::" + result2;
            
            m_deletedCount = 0;
            Int32 result;
            result = BS_DeleteLog(m_DeviceHandle[connected], logCount, ref m_deletedCount);
            if (result != 0)
                if (result != -104)//LOG_NOT_FOUND
                return ErrorMessage(result, "Cannot delete log records");

            // A type lookup that throws is caught and leaves -1, which skips image deletion.
            int deviceType = -1;
            try
            {
                deviceType = m_DeviceType[connected];
            }catch(Exception e)
            {
            }
            switch (deviceType)
            {
                case BS_DEVICE_FSTATION:
                case BS_DEVICE_BIOSTATION_T2:
                case BS_DEVICE_BIOENTRY_W2:
                case BS_DEVICE_XSTATION:
                    result = BS_DeleteAllImageLog(m_DeviceHandle[connected], logCount, ref m_deletedCount);
                    if (result != 0)
                        if (result != -104)//LOG_NOT_FOUND
                        return ErrorMessage(result, "Cannot delete image log records");
                    break;
            }

            return "";
        } // Device_Clear_Logs
        
        /// <summary>
        /// Connects if needed, focuses the slot and returns the log count as decimal text, also
        /// keeping it in m_NumOfLog.
        /// </summary>
        public string Device_CountLogs(UInt32 ii, UInt32 deviceID)
        {
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_CountLogs::" + result2;

            SetDevice_Focus((uint)connected);

            Int32 result;
            result = BS_GetLogCount(m_DeviceHandle[connected], ref m_NumOfLog);
            if (result != 0)
                return ErrorMessage(result, "Cannot read log count");

            return "" + m_NumOfLog;
        } // Device_CountLogs

        public string Device_CountLogsSinceEventId(UInt32 ii, UInt32 deviceID, UInt32 lastEventId)
        {
            return Device_CountLogs(ii, deviceID);
        }

        /// <summary>
        /// Reads every log from time 0 with no limit and keeps connect/disconnect records; the last
        /// time and count are discarded.
        /// </summary>
        public string Device_ReadLogs(UInt32 ii, UInt32 deviceID)
        {
            int lastTime, foundLogsCount;
            return Device_ReadLogs_ByStartTime(ii, deviceID, 0, 0, false, out lastTime, out foundLogsCount);
        } // Device_ReadLogs

        /// <summary>
        /// Reads one page of plain log records into logRecord, starting at record index
        /// currentLogIndex. The byte offset is index × Marshal.SizeOf(BSLogRecord), so index 8192
        /// starts 8192 records in. Index 0 starts a new read with BS_ReadLog, and later indexes
        /// continue with BS_ReadNextLog.
        /// </summary>
        public int ESIIS_ReadLog(int handle, int startTime, ref int logCount, IntPtr logRecord, int currentLogIndex)
        {
            int result = 0;
            IntPtr ptr = new IntPtr(logRecord.ToInt64() + (currentLogIndex * Marshal.SizeOf(typeof(BSLogRecord))));
            if (currentLogIndex == 0)
                result = BS_ReadLog(handle, startTime, 0, ref logCount, ptr);
            else
                result = BS_ReadNextLog(handle, startTime, 0, ref logCount, ptr);
            return result;
        }
        /// <summary>
        /// Same paging for the extended record layout, sized by BSLogRecordEx.
        /// </summary>
        private int ESIIS_ReadLogEx(
            int handle,
            int startTime,
            ref int logCount,
            IntPtr allLogs_Buffer,
            int currentLogIndex)
        {
            int result = 0;
            IntPtr ptr = new IntPtr(allLogs_Buffer.ToInt64() + (currentLogIndex * Marshal.SizeOf(typeof(BSLogRecordEx))));
            if (currentLogIndex == 0)
                result = BS_ReadLogEx(handle, startTime, 0, ref logCount, ptr);
            else
                result = BS_ReadNextLogEx(handle, startTime, 0, ref logCount, ptr);
            return result;
        }

        /// <summary>
        /// Reads the plain record at currentLogIndex and formats it as "dd-MM-yyyy
        /// HH:mm:ss^^user^^event^^tna^^reader". lastTime is raised to the record's event time when
        /// that is newer, so after a scan it holds the newest time seen. isConnectLog reports
        /// connect/disconnect events. The reader column comes from the record's reserved field.
        /// </summary>
        public string ESIIS_GetLogInfo(
            IntPtr allLogs_Buffer,
            int currentLogIndex,
            ref int lastTime,
            out bool isConnectLog)
        {
            IntPtr ptr = new IntPtr(allLogs_Buffer.ToInt64() + (currentLogIndex * Marshal.SizeOf(typeof(BSLogRecord))));
            BSLogRecord logRecord = (BSLogRecord)Marshal.PtrToStructure(ptr, typeof(BSLogRecord));
            if (lastTime < logRecord.eventTime)
                lastTime = logRecord.eventTime;
            if (logRecord.eventType == BS_EVENT_CONNECTED || logRecord.eventType == BS_EVENT_DISCONNECTED)
            {
                isConnectLog = true;
            }else isConnectLog = false;
                        
            // Event times are seconds since 1970-01-01 with no time-zone conversion, so 3600
            // becomes "01-01-1970 01:00:00".
            DateTime startTime = new System.DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(logRecord.eventTime);
            String date = startTime.ToString("dd-MM-yyyy HH:mm:ss");
            String plainText = date + "^^" +
                            logRecord.userID.ToString().Trim() + "^^" +
                            GetEventStr(logRecord.eventType).Trim() + "^^" +
                            GetTNAStr(logRecord.tnaEvent).Trim() + "^^" +
                            GetReaderID(logRecord.reserved).Trim();

            return plainText;
        }
        /// <summary>
        /// Returns the event time of the extended record at currentLogIndex. GetEventLogImage uses
        /// it together with the event type to ask for that record's image.
        /// </summary>
        public int ESIIS_GetLogEventTimeEx(
            IntPtr allLogs_Buffer,
            int currentLogIndex)
        {
            IntPtr ptr = new IntPtr(allLogs_Buffer.ToInt64() + (currentLogIndex * Marshal.SizeOf(typeof(BSLogRecordEx))));
            BSLogRecordEx logRecord = (BSLogRecordEx)Marshal.PtrToStructure(ptr, typeof(BSLogRecordEx));
            return logRecord.eventTime;
        }

        /// <summary>
        /// Returns the event type of the extended record at currentLogIndex, read the same way.
        /// </summary>
        public int ESIIS_GetLogEventTypeEx(
            IntPtr allLogs_Buffer,
            int currentLogIndex)
        {
            IntPtr ptr = new IntPtr(allLogs_Buffer.ToInt64() + (currentLogIndex * Marshal.SizeOf(typeof(BSLogRecordEx))));
            BSLogRecordEx logRecord = (BSLogRecordEx)Marshal.PtrToStructure(ptr, typeof(BSLogRecordEx));
            return logRecord.eventType;
        }

        /// <summary>
        /// Extended-layout counterpart of ESIIS_GetLogInfo with the same text format. It takes the
        /// reader column from the record's deviceID field.
        /// </summary>
        public string ESIIS_GetLogInfoEx(
            IntPtr allLogs_Buffer,
            int currentLogIndex,
            ref int lastTime,
            out bool isConnectLog)
        {
            IntPtr ptr = new IntPtr(allLogs_Buffer.ToInt64() + (currentLogIndex * Marshal.SizeOf(typeof(BSLogRecordEx))));
            BSLogRecordEx logRecord = (BSLogRecordEx)Marshal.PtrToStructure(ptr, typeof(BSLogRecordEx));
            if (lastTime < logRecord.eventTime)
                lastTime = logRecord.eventTime;
            if (logRecord.eventType == BS_EVENT_CONNECTED || logRecord.eventType == BS_EVENT_DISCONNECTED)
            {
                isConnectLog = true;
            }
            else isConnectLog = false;
            DateTime startTime = new System.DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(logRecord.eventTime);
            String date = startTime.ToString("dd-MM-yyyy HH:mm:ss");
            String plainText = date + "^^" +
                            logRecord.userID.ToString().Trim() + "^^" +
                            GetEventStr(logRecord.eventType).Trim() + "^^" +
                            GetTNAStr(logRecord.tnaEvent).Trim() + "^^" +
                            GetReaderID(logRecord.deviceID).Trim();

            return plainText;
        }
        /// <summary>
        /// Upload logs to the system since a particular single time
        /// </summary>
        /// <param name="ii"></param>
        /// <param name="deviceID"></param>
        /// <param name="startTime"></param>
        /// <param name="maxLogs"></param>
        /// <param name="ignoreConnectLogs"></param>
        /// <param name="lastTime"></param>
        /// <param name="foundLogsCount"></param>
        /// <returns></returns>
        public string Device_ReadLogs_ByStartTime(UInt32 ii, UInt32 deviceID, int startTime, int maxLogs, bool ignoreConnectLogs, out int lastTime,out int foundLogsCount)
        {
            // Reads all of a device's logs from startTime on into one unmanaged buffer and returns
            // them as lines from the delegate formatter, joined with "|". Each line may be
            // followed by "^^" and a hex image. m_DebugStr restarts here as a trace of the steps.
            // On return, lastTime holds the newest event time scanned and foundLogsCount the
            // number of lines returned. maxLogs 0 means no limit, and ignoreConnectLogs drops
            // connect/disconnect records from the output.
            m_DebugStr = "## START ###\n";
            lastTime = startTime;
            foundLogsCount = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            m_DebugStr += "Connected:" + connected + "\n";
            if (result2 != "")
                return ErrorMessage(0, "Device_ReadLogs::" + result2);

            Int32
            numOfLogs = 0,
                filledNumOfLog = 0,
                result = 0;
            // A type lookup that throws leaves -1, which selects the plain record layout below.
            int deviceType = -1;
            try
            {
                deviceType = m_DeviceType[connected];
            }catch(Exception e)
            {
            }
            m_DebugStr += "device type:" + deviceType + "\n";
            result = BS_GetLogCount(m_DeviceHandle[connected], ref m_NumOfLog);   // the buffer holds the logs there are now
            if (result != 0)
                return ErrorMessage(result, "Cannot read log count");
            IntPtr allLogs_Buffer = IntPtr.Zero;
            ESIIS_ReadLog_Delegate deviceReadLogDelegate;
            ESIIS_GetLogInfo_Delegate deviceGetLogInfoDelegate;

            // The four listed types use the extended layout and can have images; every other type
            // uses the plain layout. The buffer is sized for m_NumOfLog records of the chosen
            // layout.
            switch (deviceType)
            {
                case BS_DEVICE_FSTATION:
                case BS_DEVICE_BIOSTATION_T2:
                case BS_DEVICE_BIOENTRY_W2:
                case BS_DEVICE_XSTATION:
                    allLogs_Buffer = Marshal.AllocHGlobal(m_NumOfLog * Marshal.SizeOf(typeof(BSLogRecordEx)));
                    deviceReadLogDelegate = new ESIIS_ReadLog_Delegate(this.ESIIS_ReadLogEx);
                    deviceGetLogInfoDelegate = new ESIIS_GetLogInfo_Delegate(this.ESIIS_GetLogInfoEx);
                    m_DebugStr += "Delegate XStation set\n";
                    break;
                default:
                    allLogs_Buffer = Marshal.AllocHGlobal(m_NumOfLog * Marshal.SizeOf(typeof(BSLogRecord)));
                    deviceReadLogDelegate = new ESIIS_ReadLog_Delegate(this.ESIIS_ReadLog);
                    deviceGetLogInfoDelegate = new ESIIS_GetLogInfo_Delegate(this.ESIIS_GetLogInfo);
                    m_DebugStr += "Delegate BioStation set\n";
                    break;
            }

            int result4;
            int filledLogCount = 0;
            IntPtr logRecord;
            // Pages are read until one returns fewer than 8192 records. numOfLogs is the running
            // total and also the next page's start index, so 20000 logs are read as 8192, 8192 and
            // 3616 at indexes 0, 8192 and 16384.
            do
            {
                result4 = 0;
                logRecord = IntPtr.Zero;
                m_DebugStr += "Read logs:" + numOfLogs + "\n";
                result4 = deviceReadLogDelegate(m_DeviceHandle[connected], startTime, ref filledLogCount, allLogs_Buffer, numOfLogs);
                // A failed page frees the buffer and discards what had already been read.
                if (result4 != 0)
                {
                    Marshal.FreeHGlobal(allLogs_Buffer);
                    return ErrorMessage(result4, "Cannot read log records");
                }
                numOfLogs += filledLogCount;
            } while (filledLogCount == 8192); //When number of logs exceeds, increase 0x2000 to local vector and retry
            m_DebugStr += "Logs obtained set[" + numOfLogs + "]\n";
            string result3 = "";
            string imgResult = "";
            for (int j = 0; j < numOfLogs; j++)
            {
                bool isConnectLog = false;
                // lastTime is updated before the filter, so skipped connect records still advance
                // it.
                string isLog = deviceGetLogInfoDelegate(allLogs_Buffer, j, ref lastTime, out isConnectLog);
                if(ignoreConnectLogs && isConnectLog){ //IGNORING CONNECT LOG

                } else {
                    switch (deviceType)
                    {
                        case BS_DEVICE_FSTATION:
                        case BS_DEVICE_BIOSTATION_T2:
                        case BS_DEVICE_BIOENTRY_W2:
                        case BS_DEVICE_XSTATION:
                            // One image request is made per kept record. An empty image gives "",
                            // and nothing is appended.
                            byte[] imageBytes = GetEventLogImage(m_DeviceHandle[connected], allLogs_Buffer, j);
                            imgResult = ByteArrayToString(imageBytes);
                            break;
                        default: break;
                    }

                    if (isLog != "")
                    {
                        result3 += (result3 == "" ? "" : "|") + isLog;
                        if(imgResult != "")
                        {
                            result3 += "^^" + imgResult;
                        }
                        foundLogsCount++;
                    }
                    // The limit counts appended lines, so maxLogs 50 stops after the 50th line;
                    // lastTime then reflects only the records scanned up to that point.
                    if (maxLogs > 0 && foundLogsCount >= maxLogs)
                        break;
                }
            }

            Marshal.FreeHGlobal(allLogs_Buffer);
            return result3;
        } // Device_ReadLogs_ByStartTime

        /// <summary>
        /// Upload logs from the system ONLY since a particular single time, any time BEFORE will be ignored
        /// </summary>
        /// <param name="ii"></param>
        /// <param name="deviceID"></param>
        /// <param name="sinceEventId"></param>
        /// <param name="startTime"></param>
        /// <param name="maxLogs"></param>
        /// <param name="ignoreSpecialLogs"></param>
        /// <param name="lastEventId"></param>
        /// <param name="lastTime"></param>
        /// <param name="foundLogsCount"></param>
        /// <returns></returns>
        public string Device_ReadLogs_ByStartTimeSinceEventId(UInt32 ii, UInt32 deviceID, UInt32 sinceEventId, int startTime, int maxLogs, bool ignoreSpecialLogs, out UInt32 lastEventId, out int lastTime, out int foundLogsCount)
        {
            // Reports lastEventId as 0 and reads through Device_ReadLogs_ByStartTime with the same
            // start time, limit and filter.
            lastEventId = 0;
            return Device_ReadLogs_ByStartTime(ii, deviceID, startTime, maxLogs, ignoreSpecialLogs, out lastTime, out foundLogsCount);
        } // Device_ReadLogs_ByStartTimeSinceEventId
        private byte[] GetEventLogImage(
    int deviceHandle,
    IntPtr logRecord,
    int j)
        {
            // Asks the device for the image log that matches record j's event time and type, into
            // a buffer of header size plus 256 KiB. If more than a header came back, the header is
            // read and its imageSize, when between 1 and 262143 bytes, selects the bytes after the
            // header. Otherwise an empty array is returned. filledImageSize alone decides whether
            // an image is used.
            int eventTime = ESIIS_GetLogEventTimeEx(logRecord, j);
            int eventType = ESIIS_GetLogEventTypeEx(logRecord, j);
            int imageHeaderSize = Marshal.SizeOf(typeof(BSImageLogHdr));
            byte[] imageHeaderBuffer = new byte[imageHeaderSize + 256 * 1024];
            int filledImageSize = 0;
            int bsResult = BS_ReadSpecificImageLog(
                deviceHandle,
                eventTime,
                eventType,
                ref filledImageSize,
                imageHeaderBuffer);
            if (filledImageSize > imageHeaderSize)
            {
                // Pinning keeps the array at a fixed address while PtrToStructure reads the header
                // from it; the handle is freed straight after.
                GCHandle headerPinned = GCHandle.Alloc(imageHeaderBuffer, GCHandleType.Pinned);
                BSImageLogHdr imageHeader = (BSImageLogHdr)Marshal.PtrToStructure(
                    headerPinned.AddrOfPinnedObject(),
                    typeof(BSImageLogHdr));

                int imageSize = (int)imageHeader.imageSize;
                headerPinned.Free();
                if (imageSize > 0 && imageSize < 256 * 1024)
                {
                    byte[] imageBytes = new byte[imageSize];
                    Buffer.BlockCopy(imageHeaderBuffer, imageHeaderSize, imageBytes, 0, imageBytes.Length);
                    return imageBytes;
                }
            }
            return new byte[0];
        }

        /// <summary>
        /// Maps event codes to display text. Codes without a case come back as their decimal
        /// number, so the log line still carries the raw code.
        /// </summary>
        private String GetEventStr(byte eventType)
        {
            switch (eventType)
            {
                case BS_EVENT_SCAN_SUCCESS:
                    return "Scan Success";
                case BS_EVENT_ENROLL_FAIL_BAD_FINGER:
                    return "Enroll Bad Finger";
                case BS_EVENT_ENROLL_SUCCESS:
                    return "Enroll Success";
                case BS_EVENT_ENROLL_FAIL:
                    return "Enroll Fail";
                case BS_EVENT_ENROLL_CANCELED:
                    return "Enroll Canceled";
                case BS_EVENT_VERIFY_FAIL_BAD_FINGER:
                    return "Verify Bad Finger";
                case BS_EVENT_VERIFY_SUCCESS:
                    return "Verify Success";
                case BS_EVENT_VERIFY_FAIL:
                    return "Verify Fail";
                case BS_EVENT_VERIFY_CANCELED:
                    return "Verify Canceled";
                case BS_EVENT_VERIFY_FAIL_NO_FINGER:
                    return "Verify No Finger";
                case BS_EVENT_IDENTIFY_FAIL_BAD_FINGER:
                    return "Identify Bad Finger";
                case BS_EVENT_IDENTIFY_SUCCESS:
                    return "Identify Success";
                case BS_EVENT_IDENTIFY_FAIL:
                    return "Identify Fail";
                case BS_EVENT_IDENTIFY_CANCELED:
                    return "Identify Canceled";
                case BS_EVENT_DELETE_FAIL_BAD_FINGER:
                    return "Delete Bad Finger";
                case BS_EVENT_DELETE_SUCCESS:
                    return "Delete Success";
                case BS_EVENT_DELETE_FAIL:
                    return "Delete Fail";
                case BS_EVENT_DELETE_ALL:
                    return "Delete All";
                case BS_EVENT_VERIFY_SUCCESS_DURESS:
                    return "Verify Duress";
                case BS_EVENT_IDENTIFY_SUCCESS_DURESS:
                    return "Identify Duress";
                case BS_EVENT_TAMPER_ON:
                    return "Tamper On";
                case BS_EVENT_TAMPER_OFF:
                    return "Tamper Off";
                case BS_EVENT_SYSTEM_START:
                    return "System Started";
                case BS_EVENT_IDENTIFY_NOT_GRANTED:
                    return "Identify Not Granted";
                case BS_EVENT_VERIFY_NOT_GRANTED:
                    return "Verify Not Granted";
                case BS_EVENT_IDENTIFY_FAIL_LIMIT_COUNT:
                    return "Identify Limit Count";
                case BS_EVENT_IDENTIFY_FAIL_LIMIT_TIME:
                    return "Identify Limit Time";
                case BS_EVENT_IDENTIFY_FAIL_DISABLED_ID:
                    return "Identify Disabled";
                case BS_EVENT_IDENTIFY_FAIL_EXPIRED_ID:
                    return "Identify Expired";
                case BS_EVENT_FAIL_ANTI_PASSBACK:
                    return "Anti-passback Failed";
                case BS_EVENT_FAIL_ENTRY_LIMIT_COUNT:
                    return "Entrance Limit Count";
                case BS_EVENT_FAIL_ENTRY_LIMIT_TIME:
                    return "Entrance Time Interval";
                case BS_EVENT_INVALID_AUTH_MODE:
                    return "Invalid Auth Mode";
                case BS_EVENT_INVALID_ACCESS_GROUP:
                    return "Expired User";
                case BS_EVENT_FAIL_ACCESS_GRANTED:
                    return "Access Not Granted";
                case BS_EVENT_DOOR_OPEN:
                    return "Door 0 Open";
                case BS_EVENT_DOOR_CLOSE:
                    return "Door 0 Closed";
                case BS_EVENT_DOOR_OPEN1:
                    return "Door 1 Open";
                case BS_EVENT_DOOR_CLOSE1:
                    return "Door 1 Closed";
                case BS_EVENT_DOOR_FORCED_OPEN:
                    return "Door 0 Forced Open";
                case BS_EVENT_DOOR_FORCED_OPEN1:
                    return "Door 1 Forced Open";
                case BS_EVENT_DOOR_HELD_OPEN:
                    return "Door 0 Held Open";
                case BS_EVENT_DOOR_HELD_OPEN1:
                    return "Door 1 Held Open";
                case BS_EVENT_DOOR_RELOCKED:
                    return "Door 0 Relay On";
                case BS_EVENT_DOOR_RELOCKED1:
                    return "Door 1 Relay On";
                case BS_EVENT_DOOR_CLOSED:
                    return "Door is closed";
                case BS_EVENT_TIMEOUT:
                    return "Timeout";
                case BS_EVENT_INTERNAL_INPUT:
                    return "Detect Internal Input 0";
                case BS_EVENT_INTERNAL_INPUT1:
                    return "Detect Internal Input 1";
                case BS_EVENT_SECONDARY_INPUT:
                    return "Detect Secondary Input 0";
                case BS_EVENT_SECONDARY_INPUT1:
                    return "Detect Secondary Input 1";
                case BS_EVENT_INTERNAL_INPUT_0:
                    return "Detect SIO 0 Input 0";
                case BS_EVENT_INTERNAL_INPUT_1:
                    return "Detect SIO 0 Input 1";
                case BS_EVENT_INTERNAL_INPUT_2:
                    return "Detect SIO 0 Input 2";
                case BS_EVENT_INTERNAL_INPUT_3:
                    return "Detect SIO 0 Input 3";
                case BS_EVENT_INTERNAL_INPUT_4:
                    return "Detect SIO 1 Input 0";
                case BS_EVENT_INTERNAL_INPUT_5:
                    return "Detect SIO 1 Input 1";
                case BS_EVENT_INTERNAL_INPUT_6:
                    return "Detect SIO 1 Input 2";
                case BS_EVENT_INTERNAL_INPUT_7:
                    return "Detect SIO 1 Input 3";
                case BS_EVENT_INTERNAL_INPUT_8:
                    return "Detect SIO 2 Input 0";
                case BS_EVENT_INTERNAL_INPUT_9:
                    return "Detect SIO 2 Input 1";
                case BS_EVENT_INTERNAL_INPUT_10:
                    return "Detect SIO 2 Input 2";
                case BS_EVENT_INTERNAL_INPUT_11:
                    return "Detect SIO 2 Input 3";
                case BS_EVENT_INTERNAL_INPUT_12:
                    return "Detect SIO 3 Input 0";
                case BS_EVENT_INTERNAL_INPUT_13:
                    return "Detect SIO 3 Input 1";
                case BS_EVENT_INTERNAL_INPUT_14:
                    return "Detect SIO 3 Input 2";
                case BS_EVENT_INTERNAL_INPUT_15:
                    return "Detect SIO 3 Input 3";
                case BS_EVENT_LOCKED:
                    return "Locked";
                case BS_EVENT_UNLOCKED:
                    return "Unlocked";
                case BS_EVENT_SET_TIME:
                    return "Set Time";
                case BS_EVENT_CONNECTED:
                    return "Connected";
                case BS_EVENT_DISCONNECTED:
                    return "Disconnected";
                case BS_EVENT_SERVER_CONNECTED:
                    return "Server Connected";
                case BS_EVENT_SERVER_DISCONNECTED:
                    return "Server Disconnected";
                case BS_EVENT_LINK_CONNECTED:
                    return "Link Connected";
                case BS_EVENT_LINK_DISCONNECTED:
                    return "Link Disconnected";
                case BS_EVENT_IP_INITIALIZED:
                    return "IP Initialized";
                case BS_EVENT_DHCP_INITIALIZED:
                    return "DHCP Initialized";
                case BS_EVENT_DHCP_SUCCEED:
                    return "DHCP Succeed";

            } // switch

            return eventType.ToString();
        } // GetEventStr
        /// <summary>
        /// Maps time-and-attendance codes: 0–3 and 13–16 have names, 4–12 become TNA_1 to TNA_9 (7
        /// gives "TNA_4"), and anything else gives "".
        /// </summary>
        private String GetTNAStr(ushort tnaEvent)
        {
            switch (tnaEvent)
            {
                case 0:
                    return "IN";
                case 1:
                    return "OUT";
                case 2:
                    return "DUTY IN";
                case 3:
                    return "DUTY OUT";
                case 14:
                    return "TNA_0";
                case 13:
                    return "TNA_CALL";
                case 15:
                    return "TNA_ESC";
                case 16:
                    return "MAX_TNA_FUNCTION_KEY";
            } // switch

            if (tnaEvent >= 4 && tnaEvent <= 12)
                return "TNA_" + (tnaEvent - 3);
            return "";
        } // GetTNAStr

        /// <summary>
        /// Reader 0 is shown as "local", and any other value as its decimal number.
        /// </summary>
        private String GetReaderID(uint readerID)
        {
            if (readerID == 0)
            {
                return "local";
            }else{
                return readerID.ToString();
            }
        } // GetReaderID

        /// <summary>
        /// Sleeps the calling thread and swallows any exception, such as
        /// ThreadInterruptedException, so the callers' retry sequences continue.
        /// </summary>
        public void Sleep2(int milisec)
        {
            try
            {
                Thread.Sleep(milisec);
            }
            catch (Exception ex)
            {
            }
        } // Sleep2

        /// <summary>
        /// Tells the SDK which device the slot's handle talks to, choosing the call by type. The
        /// BIOENTRY_PLUS group uses BS_SetDeviceID with ID and type, and the three station types
        /// use BS_SetBiostationID with the ID. Other types, such as FSTATION, get no call. i must
        /// be a used slot index.
        /// </summary>
        public void SetDevice_Focus(uint i)
        {
            if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS
                    || m_DeviceType[i] == BS_DEVICE_BIOLITE_N
                    || m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS
                    || m_DeviceType[i] == BS_DEVICE_XPASS_SLIM
                    || m_DeviceType[i] == BS_DEVICE_BIOENTRY_W
               )
                BS_SetDeviceID(m_DeviceHandle[i], m_DeviceID[i], m_DeviceType[i]);
            else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION
                 || m_DeviceType[i] == BS_DEVICE_BIOSTATION_T2
                 || m_DeviceType[i] == BS_DEVICE_XSTATION)
                BS_SetBiostationID(m_DeviceHandle[i], (int)m_DeviceID[i]);
        } // SetDevice_Focus

        /// <summary>
        /// Returns a device's schedule cache, creating an empty one on first use so callers can
        /// read and add without a null check.
        /// </summary>
        private Hashtable GetTSList(UInt32 deviceID)
        {
            if (!m_hTSList.Contains("_" + deviceID))
            {
                m_hTSList.Add("_" + deviceID, new Hashtable());
            }
            return (Hashtable)m_hTSList["_" + deviceID];
        }

        /// <summary>
        /// Returns the cached device index for ts_id when it is positive; otherwise it returns the
        /// current size of the device's cache, so 4 cached schedules give 4.
        /// </summary>
        public int GetTSIndex(uint deviceID, int ts_id)
        {
            int rIDX = 0;
            Hashtable h = GetTSList(deviceID);
            if (h.Contains("_" + ts_id))
            {
                string idx = (string)h["_" + ts_id];
                Int32.TryParse(idx, out rIDX);
            }
            if (rIDX > 0)
                return rIDX;
            else
                return ((Hashtable)m_hTSList["_" + deviceID]).Count;
        }

        /// <summary>
        /// Replaces the cached index for ts_id, stored as a string; Hashtable.Remove ignores a
        /// missing key. The device's outer entry must already exist, as GetTSList or Collect_All_TS
        /// create it.
        /// </summary>
        private void AddTSInList(UInt32 deviceId, int ts_id, int idx)
        {
            try
            {
                ((Hashtable)m_hTSList["_" + deviceId]).Remove("_" + ts_id);
            }
            catch (Exception e) { }
            ((Hashtable)m_hTSList["_" + deviceId]).Add("_" + ts_id, idx + "");
        }

        /// <summary>
        /// Access-group counterpart of GetTSList: creates the device's empty cache on first use.
        /// </summary>
        private Hashtable GetAGList(UInt32 deviceID)
        {
            if (!m_hAGList.Contains("_" + deviceID))
            {
                m_hAGList.Add("_" + deviceID, new Hashtable());
            }
            return (Hashtable)m_hAGList["_" + deviceID];
        }

        /// <summary>
        /// Looks up the key "g_id_ts_id" (g_id 12 and ts_id 17 give "12_17"). Returns its cached
        /// index when positive, otherwise the cache size.
        /// </summary>
        public int GetAGIndex(uint deviceID, int ts_id, int g_id)
        {
            int rIDX = 0;
            Hashtable h = GetAGList(deviceID);
            if (h.Contains(g_id + "_" + ts_id))
            {
                Object o = h[g_id + "_" + ts_id];
                if (o != null)
                {
                    string idx = o.ToString();
                    Int32.TryParse(idx, out rIDX);
                }
            }
            if (rIDX > 0)
                return rIDX;
            else
                return h.Count;
        }

        /// <summary>
        /// Replaces the cached index for ag_key. The device's outer entry must already exist.
        /// </summary>
        private void AddAGInList(UInt32 deviceId, String ag_key, int idx)
        {
            try
            {
                ((Hashtable)m_hAGList["_" + deviceId]).Remove(ag_key);
            }
            catch (Exception e) { }
            ((Hashtable)m_hAGList["_" + deviceId]).Add(ag_key, idx + "");
        }

        /// <summary>
        /// Builds the "g_id_ts_id" key that Device_Add_AG_TS and GetAGIndex use.
        /// </summary>
        private void AddAGInList(UInt32 deviceId, int ts_id, int g_id, int idx)
        {
            AddAGInList(deviceId, g_id + "_" + ts_id, idx);
        }

        /// <summary>
        /// Creates or replaces one time schedule on a device and returns its device index as text.
        /// Names ending in the three special suffixes skip the device and return "0". A cached
        /// ts_id reuses its index after the old schedule is deleted; a new ts_id gets cache size +
        /// 1. The slot's handle is used as it is, and a failed add reconnects once and retries.
        /// </summary>
        public string Device_Add_TS(UInt32 deviceID, int ts_id, string tsName, string tsDetails)
        {
            Int32 tsIDX = 0;
            if (tsName != null && !tsName.EndsWith("No Timeschedule") && !tsName.EndsWith("All Timeschedule") && !tsName.EndsWith("Access 24/7"))
            {
                Int32
                result = 0;
                Int32 idx = Device_GetIndex(deviceID);
                if (idx == -1)
                {
                    return ErrorMessage(result, "Device_GetIndex: Can't connect to [" + deviceID + "]");
                }
                String key = "_" + ts_id;
                Hashtable h = GetTSList(deviceID);
                if (h.Contains(key))
                {
                    object o = h[key];
                    if (o != null)
                    {
                        string idx_s = o.ToString();
                        Int32.TryParse(idx_s, out tsIDX);
                    }
                }

                if (tsIDX > 0)
                {
                    result = BS_DeleteTimeScheduleEx(m_DeviceHandle[idx], tsIDX);
                }
                else
                {
                    tsIDX = (h.Count + 1);
                }

                BSTimeScheduleEx s;
                s = new BSTimeScheduleEx();
                s.holiday = new Int32[2];
                s.holiday[0] = 0;
                s.holiday[1] = 0;
                // The stored name carries the ts_id in front, so ts_id 17 with "Office" becomes
                // "17#Office", which Collect_All_TS parses back.
                s.scheduleID = tsIDX;
                tsName = ts_id + "#" + tsName;
                // Only 31 characters are copied, so index 31 keeps its 0 and the name stays
                // terminated, which Device_GetAll_TimeSchedules relies on to find its end.
                s.name = new char[32];
                char[] namePtr = tsName.ToCharArray();
                for (int i = 0; i < tsName.Length; i++)
                {
                    if (i < 31)
                    {
                        s.name[i] = namePtr[i];
                    }
                }

                // Nine day slots: 0–6 for Sunday to Saturday, then 7 and 8 for the two holiday
                // slots, each with room for five time ranges.
                s.timeCode = new BSTimeCodeEx[9];
                for (Int32 j = 0; j < 9; j++)
                {
                    s.timeCode[j].codeElement = new BSTimeCodeElemEx[5];
                }

                // tsDetails has the form "day^hh:mm-hh:mm,hh:mm-hh:mm|day^...". For example,
                // "1^8:30-12:00,13:00-17:00" fills Monday with ranges 510–720 and 780–1020 in
                // minutes since midnight. Days 7 and 8 also set holiday[0] or holiday[1] to 1.
                // More than five ranges per day, or a day above 8, throws.
                string[] arrParts = tsDetails.Split(new char[] { '|' });
                foreach (String part in arrParts)
                {
                    string[] holidaysDays = part.Split(new char[] { '^' });
                    int minDay = System.Convert.ToInt32(holidaysDays[0]);
                    string[] hours = holidaysDays[1].Split(new char[] { ',' });
                    int counthours = 0;
                    foreach (String hour in hours)
                    {
                        if (minDay > 6)
                        {
                            s.holiday[minDay - 7] = 1;
                        }
                        string[] r = hour.Split(new char[] { '-' });
                        string[] a = r[0].Split(new char[] { ':' }); //hh:mm - hh:mm # hh:mm
                        string[] b = r[1].Split(new char[] { ':' });
                        s.timeCode[minDay].codeElement[counthours].startTime = System.Convert.ToUInt16((UInt16.Parse(a[0]) * 60) + UInt16.Parse(a[1]));
                        s.timeCode[minDay].codeElement[counthours].endTime = System.Convert.ToUInt16((UInt16.Parse(b[0]) * 60) + UInt16.Parse(b[1]));
                        counthours++;
                    }
                }

                // Marshals the schedule into one unmanaged block that both attempts below send.
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSTimeScheduleEx)));
                Marshal.StructureToPtr(s, p, true);
                result = BS_AddTimeScheduleEx(m_DeviceHandle[idx], p);
                if (result != 0)
                {
                    // Reconnecting reopens the socket in the same slot, so m_DeviceHandle[idx]
                    // holds the new handle for the retry.
                    Device_Disconnect(deviceID);
                    Device_Connect(deviceID);
                    result = BS_AddTimeScheduleEx(m_DeviceHandle[idx], p);
                    if (result != 0)
                    {
                        Marshal.FreeHGlobal(p);
                        return ErrorMessage(result, "Can't add timeschedule " + tsName + " to device '" + m_DeviceHandle[idx] + "," + m_DeviceID[idx] + "," + m_NumOfDevice + "," + BS_CheckSystemStatus(m_DeviceHandle[idx]) + "'!");
                    }
                }
                Marshal.FreeHGlobal(p);
                // The cache is updated only after the device accepted the schedule.
                AddTSInList(deviceID, ts_id, tsIDX);
            }
            return tsIDX + "";
        } // Device_Add_TS

        /// <summary>
        /// Makes sure a schedule exists through Device_Add_TS, then creates an access group for the
        /// pair (g_id, ts_id) with this device as its single reader, and returns the group's cached
        /// index. A pair already cached returns its index without touching the device. A new group
        /// gets cache size + 1 as its index and, unless its name ends in "No Access" or "Full
        /// Access", as its groupID. Its name is "g_id_ts_id#name", for example "12_17#Staff", cut
        /// to 31 characters. Exceptions become error text.
        /// </summary>
        public string Device_Add_AG_TS(int ts_id, int g_id, UInt32 deviceID, string groupName, string tsName, string tsDetails)
        {
            Int32
                idx = -1,
                result = 0,
                tsIDX = 0,
                agIDX = 0;
            Hashtable agh = null;
            try
            {
                idx = Device_GetIndex(deviceID);
                if (idx == -1)
                {
                    return ErrorMessage(result, "Device_GetIndex: Can't connect to [" + deviceID + "]");
                }

                //////////////////////////////////////////////////////////
                // Check if the ts already exists in my queue
                string tsResult = Device_Add_TS(deviceID, ts_id, tsName, tsDetails);

                if (!Int32.TryParse(tsResult, out tsIDX))   // "0": the special no/all schedule (253/254 below)
                    return tsResult;

                //////////////////////////////////////////////////////////
                // Check if the AG already exists in my queue
                String agKEY = g_id + "_" + ts_id;
                agh = GetAGList(deviceID);
                if (agh.Contains(agKEY))
                {
                    string agIDX_s = (string)agh[agKEY];
                    Int32.TryParse(agIDX_s, out agIDX);
                }
            }
            catch (Exception e)
            {
                return ErrorMessage((int)deviceID, "Exception Device_Add_TS.1:" + e.Message);

            }

            try
            {
                // Only uncached pairs reach the device; otherwise agIDX keeps its cached value.
                if (agIDX == 0)
                {
                    agIDX = agh.Count + 1;
                    BSAccessGroupEx ag;
                    ag = new BSAccessGroupEx();
                    if (groupName.EndsWith("No Access"))
                    {
                        ag.groupID = 253;
                    }else if (groupName.EndsWith("Full Access"))
                    {
                        ag.groupID = 254;
                    }
                    else
                    {
                        ag.groupID = agIDX;
                    }
                    groupName = g_id + "_" + ts_id + "#" + groupName;
                    ag.name = new char[32];
                    char[] namePtr = groupName.ToCharArray();
                    for (int i = 0; i < groupName.Length; i++)
                    {
                        if (i < 31)
                        {
                            ag.name[i] = namePtr[i];
                        }
                    }
                    // One reader entry: this device, with either the schedule index or the special
                    // value chosen from the schedule name.
                    ag.numOfReader = 1;
                    ag.readerID = new UInt32[32];
                    ag.scheduleID = new Int32[32];
                    ag.readerID[0] = deviceID;
                    if (tsName.EndsWith("No Timeschedule"))
                    {
                        ag.scheduleID[0] = 253;
                    }
                    else if (tsName.EndsWith("All Timeschedule") || tsName.EndsWith("Access 24/7"))
                    {
                        ag.scheduleID[0] = 254;
                    }
                    else
                    {
                        ag.scheduleID[0] = tsIDX;
                    }


                    IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BSAccessGroupEx)));
                    Marshal.StructureToPtr(ag, p, true);
                    result = BS_AddAccessGroupEx(m_DeviceHandle[idx], p);
                    // Same single reconnect-and-retry as in Device_Add_TS, reusing the marshalled
                    // block.
                    if (result != 0)
                    {
                        Device_Disconnect(deviceID);
                        Device_Connect(deviceID);
                        result = BS_AddAccessGroupEx(m_DeviceHandle[idx], p);
                        if (result != 0)
                        {
                            Marshal.FreeHGlobal(p);
                            return ErrorMessage(result, "Can't add access group " + groupName + " to device '" + m_DeviceHandle[idx] + "," + m_DeviceID[idx] + "," + m_NumOfDevice + "," + BS_CheckSystemStatus(m_DeviceHandle[idx]) + "'!");
                        }
                    }

                    Marshal.FreeHGlobal(p);
                    // The cache stores agIDX even when groupID took a special value.
                    AddAGInList(deviceID, ts_id, g_id, agIDX);
                }
            }
            catch (Exception e)
            {
                return ErrorMessage((int)deviceID, "Exception Device_Add_TS.1:" + e.Message);
            }

            return agIDX.ToString() + "";
        } // Device_Add_AG_TS

        /// <summary>
        /// Queues a user ID for deletion on the device's next Upload. Duplicates are ignored, and
        /// nothing is sent now.
        /// </summary>
        public string User_Clear(UInt32 deviceID, UInt32 user_id)
        {
            Hashtable usersToClear = !usersToClearByDeviceId.ContainsKey(deviceID) ? new Hashtable() : usersToClearByDeviceId[deviceID];
            if (!usersToClear.ContainsKey(user_id))
            {
                usersToClear.Add(user_id, user_id); //The Actual User ID
            }
            usersToClearByDeviceId[deviceID] = usersToClear;
            return "";
        }
        /// <summary>
        /// Deletes every queued user of a device as ID × 10 through ID × 10 + 9, so 1234 becomes
        /// 12340 … 12349. Each number gets one BS_DeleteUser call, and the results are not
        /// collected, so a missing number does not stop the loop. The queue is emptied whether the
        /// loop finishes or throws. A connection failure returns before that point and keeps the
        /// queue.
        /// </summary>
        public string Users_Clear(UInt32 deviceID)
        {
            Hashtable usersToClear = !usersToClearByDeviceId.ContainsKey(deviceID) ? new Hashtable() : usersToClearByDeviceId[deviceID];
            try
            {
                int connected = -1;
                string result2 = Device_ConnectIfNecessary(deviceID, out connected);
                if (result2 != "")
                    return "User_Clear::" + result2;

                foreach (DictionaryEntry entry in usersToClear)
                {
                    // User_Clear stored the values as UInt32, so the unboxing cast matches.
                    UInt32 userId = (UInt32)entry.Value;
                    for(uint j = 0; j < 10; j++)
                    {
                        uint convertedUserID = userId * 10 + j;
                        Int32 result = BS_DeleteUser(m_DeviceHandle[connected], convertedUserID);
                    }
                }
            }
            catch (Exception e)
            {
                usersToClear.Clear();
                usersToClearByDeviceId[deviceID] = usersToClear;
                return e.ToString();
            }
            usersToClear.Clear();
            usersToClearByDeviceId[deviceID] = usersToClear;
            return "";
        }
        /// <summary>
        /// Clears schedules and access groups but keeps users.
        /// </summary>
        public string Device_Clear_AGTS(UInt32 deviceID)
        {
            return Device_Clear_Complete(deviceID, true, true, false);
        }
        public string Device_Clear(UInt32 deviceID)
        {
            return Device_Clear_Complete(deviceID, true, true, true);
        }
        /// <summary>
        /// Connects if needed, then deletes all schedules, all access groups and all users as
        /// selected, in that order. Each step is retried once after a reconnect; a second failure
        /// returns error text and the later steps do not run. The schedule and access-group caches
        /// keep their entries until Collect_All_TS or Collect_All_AG replaces them with what the
        /// device holds.
        /// </summary>
        public string Device_Clear_Complete(UInt32 deviceID, Boolean deleteTS, Boolean deleteAG, Boolean deleUsers)
        {
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_Clear::" + result2;

            //ALL TIMESCHEDULES
            if (deleteTS)
            {
                Int32 result;
                result = BS_DeleteAllTimeScheduleEx(m_DeviceHandle[connected]);
                if (result != 0)
                {
                    Device_Disconnect(deviceID);
                    Device_Connect(deviceID);
                    result = BS_DeleteAllTimeScheduleEx(m_DeviceHandle[connected]);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "BS_DeleteAllTimeScheduleEx TWICE from device '" + m_DeviceHandle[connected] + "," + m_DeviceID[connected] + "," + m_NumOfDevice + "," + BS_CheckSystemStatus(m_DeviceHandle[connected]) + "'!");
                    }
                }
            }

            //ALL ACCESSGROUPS
            if (deleteAG)
            {
                Int32 result;
                result = BS_DeleteAllAccessGroupEx(m_DeviceHandle[connected]);
                if (result != 0)
                {
                    Device_Disconnect(deviceID);
                    Device_Connect(deviceID);
                    result = BS_DeleteAllAccessGroupEx(m_DeviceHandle[connected]);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "BS_DeleteAllAccessGroupEx TWICE from device '" + m_DeviceHandle[connected] + "," + m_DeviceID[connected] + "," + m_NumOfDevice + "," + BS_CheckSystemStatus(m_DeviceHandle[connected]) + "'!");
                    }
                }
            }

            //USERS
            if (deleUsers)
            {
                Int32 result;
                result = BS_DeleteAllUser(m_DeviceHandle[connected]);
                if (result != 0)
                {
                    Device_Disconnect(deviceID);
                    Device_Connect(deviceID);
                    result = BS_DeleteAllUser(m_DeviceHandle[connected]);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "BS_DeleteAllUser TWICE from device '" + m_DeviceHandle[connected] + "," + m_DeviceID[connected] + "," + m_NumOfDevice + "," + BS_CheckSystemStatus(m_DeviceHandle[connected]) + "'!");
                    }
                }
            }
            return "";
        } // Device_Clear_Complete

        /// <summary>
        /// Returns the first slot whose ID matches, or -1. Before a search the table is empty, so
        /// every lookup gives -1.
        /// </summary>
        public int Device_GetIndex(UInt32 deviceID)
        {
            int result = -1;
            for (int i = 0; i < m_NumOfDevice; i++)
                if (m_DeviceID[i] == deviceID)
                {
                    result = i;
                    return result;
                }
            return -1;
        } // Device_GetIndex

        /// <summary>
        /// Closes the slot's socket and marks it HANDLE_INVALID; if the close fails, the handle is
        /// kept. An unknown device, or one without an open socket, returns error text.
        /// </summary>
        public string Device_Disconnect(UInt32 deviceID)
        {
            int i = Device_GetIndex(deviceID);
            if (i >= 0)
                if (m_DeviceHandle[i] != HANDLE_INVALID)
                {
                    Int32 result;
                    result = BS_CloseSocket(m_DeviceHandle[i]);
                    if (result != 0)
                    {
                        return ErrorMessage(result, "Can't disconnect from [" + m_DeviceID[i] + "]");
                    }
                    else
                        m_DeviceHandle[i] = HANDLE_INVALID;
                    return "";
                }
            return ErrorMessage(i, "Device_GetIndex: Can't find connected device [" + deviceID + "]!");
        } // Device_Disconnect

        /// <summary>
        /// Reopens the slot's socket from the stored address and port, writing the handle straight
        /// into m_DeviceHandle by ref, then focuses the slot. IPAddress(long) rebuilds the address
        /// and, on a little-endian machine, reads the packed value back the way GetUINTFromIP wrote
        /// it.
        /// </summary>
        public string Device_Connect(UInt32 deviceID)
        {
            int i = Device_GetIndex(deviceID);
            if (i == -1)
            {
                return ErrorMessage(i, "Device_GetIndex: Can't connect to [" + deviceID + "]");
            }

            System.Net.IPAddress ipAddress = new System.Net.IPAddress(m_DeviceAddr[i]);
            String deviceIP = ipAddress.ToString() + ":" + m_DevicePort[i];
            Int32 result;
            result = BS_OpenSocket(ipAddress.ToString(), m_DevicePort[i], ref m_DeviceHandle[i]);
            if (result != 0)
            {
                return ErrorMessage(result, "Can't OpenSocket to [" + deviceIP + "]");
            }
            SetDevice_Focus((uint)i);
            if (result != 0)
            {
                return ErrorMessage(result, "Can't connect to [" + m_DeviceID[i] + ":" + deviceIP + "]");
            }
            return "";
        } // Device_Connect

        /// <summary>
        /// Returns the device's user count as text without connecting. It returns "-2" when the SDK
        /// call fails, "-1" for types without a branch such as XSTATION, and error text when the ID
        /// is unknown. FSTATION counts come from the face database call.
        /// </summary>
        public string Device_Count_Users(UInt32 deviceID)
        {
            Int32 i, result;
            Int32
                filledNumOfUser = 0,
                numOfTemplate = 0;

            i = Device_GetIndex(deviceID);
            if (i == -1)
                return ErrorMessage(i, "Device_GetIndex: Can't connect to [" + deviceID + "]");
            if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS
                 || m_DeviceType[i] == BS_DEVICE_BIOLITE_N
                 || m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS
                 || m_DeviceType[i] == BS_DEVICE_XPASS_SLIM
                 || m_DeviceType[i] == BS_DEVICE_BIOENTRY_W
                 
               )
            {
                result = BS_GetUserDBInfo(m_DeviceHandle[i], ref filledNumOfUser, ref numOfTemplate);
                if (result == 0)
                    return filledNumOfUser + "";
                else
                    return (-2) + "";
            }else if( (m_DeviceType[i] == BS_DEVICE_BIOSTATION)
                    || (m_DeviceType[i] == BS_DEVICE_BIOSTATION_T2))
            {
                result = BS_GetUserDBInfo(m_DeviceHandle[i], ref filledNumOfUser, ref numOfTemplate);
                if (result == 0)
                    return filledNumOfUser + "";
                else
                    return (-2) + "";
            }
            else if (m_DeviceType[i] == BS_DEVICE_FSTATION)
            {
                result = BS_GetUserFaceInfo(m_DeviceHandle[i], ref filledNumOfUser, ref numOfTemplate);
                if (result == 0)
                    return filledNumOfUser + "";
                else
                    return (-2) + "";
            }
            return (-1) + "";
        } // Device_Count_Users
        /// <summary>
        /// Same shape as Device_Count_Users, but for templates. For fingerprint types the SDK count
        /// is halved with integer division (10 gives 5, 9 gives 4); FSTATION reports its count
        /// unchanged.
        /// </summary>
        public string Device_Count_Templates(UInt32 deviceID)
        {
            Int32 i, result;
            Int32
                filledNumOfUser = 0,
                numOfTemplate = 0;

            i = Device_GetIndex(deviceID);
            if (i == -1)
                return ErrorMessage(i, "Device_GetIndex: Can't connect to [" + deviceID + "]");
            if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS
                 || m_DeviceType[i] == BS_DEVICE_BIOLITE_N
                 || m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS
                 || m_DeviceType[i] == BS_DEVICE_XPASS_SLIM
                 || m_DeviceType[i] == BS_DEVICE_BIOENTRY_W
               )
            {
                result = BS_GetUserDBInfo(m_DeviceHandle[i], ref filledNumOfUser, ref numOfTemplate);
                if (result == 0)
                    return (numOfTemplate / 2) + "";
                else
                    return (-2) + "";
            }else if( (m_DeviceType[i] == BS_DEVICE_BIOSTATION)
                    || (m_DeviceType[i] == BS_DEVICE_BIOSTATION_T2))
            {
                result = BS_GetUserDBInfo(m_DeviceHandle[i], ref filledNumOfUser, ref numOfTemplate);
                if (result == 0)
                    return (numOfTemplate / 2) + "";
                else
                    return (-2) + "";
            }
            else if (m_DeviceType[i] == BS_DEVICE_FSTATION)
            {
                result = BS_GetUserFaceInfo(m_DeviceHandle[i], ref filledNumOfUser, ref numOfTemplate);
                if (result == 0)
                    return numOfTemplate + "";
                else
                    return (-2) + "";
            }
            return (-1) + "";
        } // Device_Count_Templates

        /// <summary>
        /// Joins both counts with "*****", for example "5*****9" or "-1*****-1".
        /// </summary>
        public string Device_Count_Elements(UInt32 deviceID)
        {
            return Device_Count_Users(deviceID) + "*****" + Device_Count_Templates(deviceID);
        }

        /// <summary>
        /// Counts the schedules of slot i with room for 128 entries, returning -1 on failure; the
        /// records themselves are discarded.
        /// </summary>
        private Int32 Device_Count_TimeSchedules(UInt32 i)
        {
            Int32
                numTS = 0;

            Int32
                maxTS = 128;
            IntPtr timeScheduleBuffer = Marshal.AllocHGlobal(maxTS * Marshal.SizeOf(typeof(BSTimeScheduleEx)));

            Int32
                result = BS_GetAllTimeScheduleEx(m_DeviceHandle[i], ref numTS, timeScheduleBuffer);

            Marshal.FreeHGlobal(timeScheduleBuffer);

            if (result == 0)
                return numTS;
            else
                return -1;
        } // Device_Count_TimeSchedules

        /// <summary>
        /// Counts the access groups of slot i the same way, with room for 128 entries and -1 on
        /// failure.
        /// </summary>
        private Int32 Device_Count_AccessGroups(UInt32 i)
        {
            Int32
                numAG = 0;
            Int32
                maxAG = 128;
            IntPtr agbuf = Marshal.AllocHGlobal(maxAG * Marshal.SizeOf(typeof(BSAccessGroupEx)));
            Int32
                result = BS_GetAllAccessGroupEx(m_DeviceHandle[i], ref numAG, agbuf);

            Marshal.FreeHGlobal(agbuf);

            if (result == 0)
                return numAG;
            else
                return -1;
        } // Device_Count_AccessGroups

        /// <summary>
        /// Reads a device's network settings over the UDP socket and returns "ip^^mask^^port". A
        /// nonzero deviceID replaces i with the last matching slot. SearchDevice_InLAN must have
        /// opened udpHandle. The config number and structure depend on the family: uint addresses
        /// are turned into dotted text by IPAddress, while BSIPConfig holds text bytes read up to
        /// the first zero. Unlisted types return "".
        /// </summary>
        public string Device_GetIPInfo(UInt32 i, UInt32 deviceID)
        {
            string result = "";

            if (deviceID != 0)
            {
                for (UInt32 j = 0; j < m_NumOfDevice; j++)
                    if (m_DeviceID[j] == deviceID) i = j;
            }
            Int32
                ipSize = 0;
            if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS
                || m_DeviceType[i] == BS_DEVICE_BIOLITE_N
                || m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS
                || m_DeviceType[i] == BS_DEVICE_XPASS_SLIM
                || m_DeviceType[i] == BS_DEVICE_BIOENTRY_W
               )
            {
                BS_SetDeviceID(udpHandle, m_DeviceID[i], m_DeviceType[i]);
            }
            if (m_DeviceType[i] == BS_DEVICE_BIOENTRY_PLUS
                || m_DeviceType[i] == BS_DEVICE_BIOSTATION_XPASS
                || m_DeviceType[i] == BS_DEVICE_XPASS_SLIM
                || m_DeviceType[i] == BS_DEVICE_BIOENTRY_W)
            {
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBEPlus));
                Int32 result2 = BS_ReadConfigUDP(udpHandle, m_DeviceAddr[i], m_DeviceID[i],
                                    80, ref ipSize, ptr);
                if (result2 != 0)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(result2, "Can't read the configuration");
                }

                // Show the device configuration
                m_ConfigBEPlus = (BEConfigData)Marshal.PtrToStructure(ptr, typeof(BEConfigData));
                Marshal.FreeHGlobal(ptr);
                System.Net.IPAddress ipAddress = new System.Net.IPAddress(m_ConfigBEPlus.ipAddr);
                result = ipAddress.ToString();
                ipAddress = new System.Net.IPAddress(m_ConfigBEPlus.subnetMask);
                result += "^^" + ipAddress.ToString();
                result += "^^" + m_ConfigBEPlus.port;
                return result;
            }
            else if (m_DeviceType[i] == BS_DEVICE_BIOLITE_N)
            {
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBLN));
                Int32 result2 = BS_ReadConfigUDP(udpHandle, m_DeviceAddr[i], m_DeviceID[i],
                                    112, ref ipSize, ptr);
                if (result2 != 0)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(result2, "Can't read the configuration");
                }

                // Show the device configuration
                m_ConfigBLN = (BEConfigDataBLN)Marshal.PtrToStructure(ptr, typeof(BEConfigDataBLN));
                Marshal.FreeHGlobal(ptr);
                System.Net.IPAddress ipAddress = new System.Net.IPAddress(m_ConfigBLN.ipAddr);
                result = ipAddress.ToString();
                ipAddress = new System.Net.IPAddress(m_ConfigBLN.subnetMask);
                result += "^^" + ipAddress.ToString();
                result += "^^" + m_ConfigBLN.port;
                return result;
            }
            else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION
                  || m_DeviceType[i] == BS_DEVICE_XSTATION)
            {
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBST));
                Int32 result2 = BS_ReadConfigUDP(udpHandle, m_DeviceAddr[i], m_DeviceID[i],
                                 16, ref ipSize, ptr);
                if (result2 != 0)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(result2, "Can't read the configuration");
                }

                // Show the device configuration
                m_ConfigBST = (BSIPConfig)Marshal.PtrToStructure(ptr, typeof(BSIPConfig));
                Marshal.FreeHGlobal(ptr);
                result = ByteArrayToStringWithoutEnd(m_ConfigBST.ipAddr);
                result += "^^" + ByteArrayToStringWithoutEnd(m_ConfigBST.subnetMask);
                result += "^^" + m_ConfigBST.port;
                return result;
            }else if (m_DeviceType[i] == BS_DEVICE_BIOSTATION_T2)
            {
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBST));
                Int32 result2 = BS_ReadConfigUDP(udpHandle, m_DeviceAddr[i], m_DeviceID[i],
                                 16, ref ipSize, ptr);
                if (result2 != 0)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(result2, "Can't read the configuration");
                }

                // Show the device configuration
                m_ConfigBST = (BSIPConfig)Marshal.PtrToStructure(ptr, typeof(BSIPConfig));
                Marshal.FreeHGlobal(ptr);
                result = ByteArrayToStringWithoutEnd(m_ConfigBST.ipAddr);
                result += "^^" + ByteArrayToStringWithoutEnd(m_ConfigBST.subnetMask);
                result += "^^" + m_ConfigBST.port;
                return result;
            }
            else if (m_DeviceType[i] == BS_DEVICE_FSTATION)
            {
                IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(m_ConfigBST));
                Int32 result2 = BS_ReadConfigUDP(udpHandle, m_DeviceAddr[i], m_DeviceID[i],
                                 16, ref ipSize, ptr);
                if (result2 != 0)
                {
                    Marshal.FreeHGlobal(ptr);
                    return ErrorMessage(result2, "Can't read the configuration");
                }

                // Show the device configuration
                m_ConfigBST = (BSIPConfig)Marshal.PtrToStructure(ptr, typeof(BSIPConfig));
                Marshal.FreeHGlobal(ptr);
                result = ByteArrayToStringWithoutEnd(m_ConfigBST.ipAddr);
                result += "^^" + ByteArrayToStringWithoutEnd(m_ConfigBST.subnetMask);
                result += "^^" + m_ConfigBST.port;
                return result;
            }
            return "";
        } // Device_GetIPInfo

        /// <summary>
        /// Turns bytes into characters, one per byte, up to the first 0: {49, 48, 0, 55} gives
        /// "10". The bytes are not decoded as UTF-8.
        /// </summary>
        public String ByteArrayToStringWithoutEnd(byte[] ba)
        {
            String results = "";
            for (int j = 0; j < ba.Length; j++)
            {
                if (ba[j] == 0) { break; }
                results += ((char)ba[j]).ToString();
            }
            return results;
        } // ByteArrayToStringWithoutEnd

        /// <summary>
        /// Reads up to 128 schedules and returns "count|item~~^~~item", where each item is
        /// "scheduleID^^name^^days". The days read like "Mon (8:30-17:0, 18:0-20:0) Hol1
        /// (9:0-12:0)". Minutes are not zero-padded, so 1020 prints as "17:0", and days with no
        /// ranges are left out.
        /// </summary>
        public string Device_GetAll_TimeSchedules(int idx)
        {
            Int32
            numTS = 0;
            Int32
                maxTS = 128;
            IntPtr timeScheduleBuffer = Marshal.AllocHGlobal(maxTS * Marshal.SizeOf(typeof(BSTimeScheduleEx)));

            Int32 result;
            result = BS_GetAllTimeScheduleEx(m_DeviceHandle[idx], ref numTS, timeScheduleBuffer);
            if (result != 0)
            {
                Marshal.FreeHGlobal(timeScheduleBuffer);
                return ErrorMessage(result, "Cannot read TimeSchedules");
            }

            String allTS = "";
            if (numTS > 0)
            {
                BSTimeScheduleEx[] ts = new BSTimeScheduleEx[numTS];
                for (int i = 0; i < numTS; i++)
                {
                    ts[i] = (BSTimeScheduleEx)Marshal.PtrToStructure(new IntPtr(timeScheduleBuffer.ToInt64() + i * Marshal.SizeOf(typeof(BSTimeScheduleEx))), typeof(BSTimeScheduleEx));
                    string tsResult = "";
                    string tsName = "";
                    tsName = new string(ts[i].name);
                    int tssize = 0;
                    // The name's length is the position of the first 0 among its 32 characters; a
                    // name with no 0 gets length 0 and becomes empty.
                    for (int j = 0; j < 32; j++)
                        if (tssize == 0 && ts[i].name[j] == 0)
                            tssize = j;
                    tsResult = ts[i].scheduleID + "^^" + tsName.Substring(0, tssize);
                    string tsDays = "";
                    for (int j = 0; j < 9; j++)
                    {
                        string tsHours = "";
                        for (int k = 0; k < 5; k++)
                        {
                            string tmptm = "";
                            // A range counts only when its start or end is nonzero; 0–0 means the
                            // slot is unused.
                            if (ts[i].timeCode[j].codeElement[k].startTime > 0 || ts[i].timeCode[j].codeElement[k].endTime > 0)
                            {
                                int hh = ts[i].timeCode[j].codeElement[k].startTime / 60;
                                int mm = ts[i].timeCode[j].codeElement[k].startTime - (hh * 60);
                                tmptm = hh + ":" + mm;
                                hh = ts[i].timeCode[j].codeElement[k].endTime / 60;
                                mm = ts[i].timeCode[j].codeElement[k].endTime - (hh * 60);
                                tmptm += "-" + hh + ":" + mm;
                            }
                            // ", " separates ranges only when there is already text and the new
                            // range is not empty.
                            tsHours += (tsHours == "" ? "" : (tmptm == "" ? "" : ", ")) + tmptm;
                        }
                        if (tsHours != "")
                            tsDays += (tsDays == "" ? "" : " ") + GetDayAbb(j) + " (" + tsHours + ")";
                    }
                    tsResult += "^^" + tsDays;
                    allTS += (allTS == "" ? "" : "~~^~~") + tsResult;
                }
            }

            Marshal.FreeHGlobal(timeScheduleBuffer);
            return numTS + "|" + allTS;
        } // Device_GetAll_TimeSchedules

        /// <summary>
        /// Reads up to 128 access groups and returns "count|item~~^~~item". Each item is
        /// "groupID^^name^^reader-schedule", with several readers joined by '|'. Names end at the
        /// first 0, as in Device_GetAll_TimeSchedules.
        /// </summary>
        public string Device_GetAll_AccessGroups(int idx)
        {
            Int32
                 numAG = 0;
            Int32
                maxAG = 128;
            IntPtr accessgroupBuffer = Marshal.AllocHGlobal(maxAG * Marshal.SizeOf(typeof(BSAccessGroupEx)));

            Int32 result;
            result = BS_GetAllAccessGroupEx(m_DeviceHandle[idx], ref numAG, accessgroupBuffer);
            if (result != 0)
            {
                Marshal.FreeHGlobal(accessgroupBuffer);
                return ErrorMessage(result, "Cannot read AccessGRoups");
            }

            String allAG = "";
            if (numAG > 0)
            {
                for (int i = 0; i < numAG; i++)
                {
                    BSAccessGroupEx ag = (BSAccessGroupEx)Marshal.PtrToStructure(new IntPtr(accessgroupBuffer.ToInt64() + (i * Marshal.SizeOf(typeof(BSAccessGroupEx)))), typeof(BSAccessGroupEx));
                    ASCIIEncoding asciiEncoding = new ASCIIEncoding();

                    string result2 = "";
                    result2 = ag.groupID + "";
                    string agName = "";
                    agName = new string(ag.name);
                    int agsize = 0;
                    for (int j = 0; j < 32; j++)
                        if (agsize == 0 && ag.name[j] == 0)
                            agsize = j;
                    result2 = result2 + "^^" + agName.Substring(0, agsize);
                    string readers = "";
                    for (int j = 0; j < ag.numOfReader; j++)
                    {
                        readers += (readers == "" ? "" : "|") + ag.readerID[j] + "-" + ag.scheduleID[j];
                    }
                    result2 = result2 + "^^" + readers;
                    allAG += (allAG == "" ? "" : "~~^~~") + result2;
                }
            }

            Marshal.FreeHGlobal(accessgroupBuffer);
            return numAG + "|" + allAG;
        } // Device_GetAll_AccessGroups

        /// <summary>
        /// Maps a day slot to its label: 0–6 for Sunday to Saturday, 7 and 8 for the two holiday
        /// slots, and "?" for anything else.
        /// </summary>
        private String GetDayAbb(int d)
        {
            switch (d)
            {
                case 0: return "Sun";
                case 1: return "Mon";
                case 2: return "Tue";
                case 3: return "Wed";
                case 4: return "Thu";
                case 5: return "Fri";
                case 6: return "Sat";
                case 7: return "Hol1";
                case 8: return "Hol2";
            }
            return "?";
        } // GetDayAbb

        /// <summary>
        /// Returns the slot index when the device is known and its socket is open, otherwise -1.
        /// </summary>
        public int Device_IsConnected(UInt32 deviceID)
        {
            Int32 i = Device_GetIndex(deviceID);
            if (i >= 0)
                if (m_DeviceHandle[i] != HANDLE_INVALID)
                {
                    return i;
                }
            return -1;
        } // Device_IsConnected

        /// <summary>
        /// Makes sure the device's slot has an open socket and returns its index in connected. ""
        /// means ready. A connection failure returns Device_Connect's text and leaves connected at
        /// -1.
        /// </summary>
        private string Device_ConnectIfNecessary(UInt32 deviceID, out Int32 connected)
        {
            Int32 result = 0;
            connected = Device_IsConnected(deviceID);

            if (connected < 0)
            {
                string result2 = Device_Connect(deviceID);
                if (result2 != "")
                    return result2;

                connected = Device_GetIndex(deviceID);
                if (connected == -1)
                    return ErrorMessage(result, "Device_GetIndex:Can't connect to [" + deviceID + "]");
            }
            return "";
        }
        /// <summary>
        /// Reads a card at the device and returns "hexID|mcr", so 6699 and 0 give "1A2B|0". A
        /// failed read closes the socket, so the next call reconnects.
        /// </summary>
        public string Device_ReadCard(UInt32 deviceID)
        {
            Int32 result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_ReadCard::" + result2;

            // Read the card ID
            UInt32 cardID = 0;
            Int32 mcr = 0;
            result = BS_ReadCardIDEx(m_DeviceHandle[connected], ref cardID, ref mcr);
            if (result != 0)
            {
                Device_Disconnect(deviceID);
                return ErrorMessage(result, "Cannot read the card");
            }

            return cardID.ToString("X") + "|" + mcr.ToString();
        } // Device_ReadCard

        /// <summary>
        /// Scans a fingerprint into a 384-byte template and returns it as 768 lowercase hex
        /// characters. A failure closes the socket.
        /// </summary>
        public string Device_ReadFinger(UInt32 deviceID)
        {
            Int32 result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_ReadFinger::" + result2;

            byte[] str = new byte[TEMPLATE_SIZE];
            result = BS_ScanTemplate(m_DeviceHandle[connected], str);
            if (result != 0)
            {
                Device_Disconnect(deviceID);
                return ErrorMessage(result, "Cannot read the finger");
            }

            return ByteArrayToString(str);
        } // Device_ReadFinger

        /// <summary>
        /// Scans a face and returns a JSON object with three hex strings: template, still image and
        /// header. The full buffers are encoded whatever the scan filled, so the template alone
        /// gives 100000 hex characters and the image 204800.
        /// </summary>
        public string Device_ReadFace(UInt32 deviceID)
        {
            Int32 result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_ReadFace::" + result2;

            byte[] stillcutData = new byte[BS_MAX_IMAGE_SIZE];
            byte[] templateData = new byte[50000];
            IntPtr ptrHeader = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FSUserTemplateHdr)));
            result = BS_ScanFaceTemplate(m_DeviceHandle[connected], ptrHeader, stillcutData, templateData);
            if (result != 0)
            {
                Marshal.FreeHGlobal(ptrHeader);
                Device_Disconnect(deviceID);
                return ErrorMessage(result, "Cannot read the face: "+result);
            }
            byte[] header = StructureToByteArray(ptrHeader);
            Marshal.FreeHGlobal(ptrHeader);

            return "{" +
                "\"faceTemplate\":\"" + ByteArrayToString(templateData) + "\"," +
                "\"imageData\":\"" + ByteArrayToString(stillcutData) + "\"," +
                "\"templateHeader\":\"" + ByteArrayToString(header) + "\"" +
            "}";

        } // Device_ReadFace
        /// <summary>
        /// Copies the header into a byte array of its unmanaged size by marshalling it out and
        /// back. AllDevices_AddFaceTemplate reads a header in this layout back from its decoded
        /// bytes.
        /// </summary>
        public byte[] StructureToByteArray(IntPtr PtrUserTemplateHdr)
        {
            FSUserTemplateHdr h = (FSUserTemplateHdr)Marshal.PtrToStructure(PtrUserTemplateHdr, typeof(FSUserTemplateHdr));
            int size = Marshal.SizeOf(h);
            byte[] arr = new byte[size];

            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(h, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte: {0x1A, 0x05} gives "1a05", and an empty array
        /// gives "".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        } // ByteArrayToString

        /// <summary>
        /// Read time from the device and present it ata BioStarApplet friendly format
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public string Device_ReadTime(UInt32 deviceID)
        {
            // Reads the device clock as seconds since 1970 and formats it as "dd-MM-yyyy HH:mm:ss"
            // with no time-zone conversion, so 86400 becomes "02-01-1970 00:00:00".
            Int32
            result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_ReadTime::" + result2;

            Int32
                epochTime = 0;
            result = BS_GetTime(m_DeviceHandle[connected], ref epochTime);
            if (result != 0)
                return ErrorMessage(result, "Cannot read the time");
            DateTime time = new System.DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(epochTime);
            return time.ToString("dd-MM-yyyy HH:mm:ss");
        } // Device_ReadTime

        /// <summary>
        /// Write the device time using the BioStarApplet time format
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="theTime"></param>
        /// <returns></returns>
        public string Device_WriteTime(UInt32 deviceID, string theTime)
        {
            // Sets the device clock from "dd-MM-yyyy HH:mm:ss", parsed with the invariant culture;
            // text that does not parse falls back to the local DateTime.Now. The value is sent as
            // seconds since 1970, cast to int, with no time-zone conversion.
            Int32
                result = 0,
                connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_WriteTime::" + result2;

            DateTime time = System.DateTime.Now;
            try
            {
                System.IFormatProvider culture = System.Globalization.CultureInfo.InvariantCulture;
                time = System.DateTime.ParseExact(theTime, "dd-MM-yyyy HH:mm:ss", culture);
            }
            catch (Exception e) { }

            int epochTime = (int)((time.Ticks - new DateTime(1970, 1, 1, 0, 0, 0).Ticks) / 10000000L);
            result = BS_SetTime(m_DeviceHandle[connected], epochTime);
            if (result != 0)
                return ErrorMessage(result, "Cannot write the time");

            return "";
        } // Device_WriteTime

        /// <summary>
        /// Passes doorIndex and on unchanged to BS_DoorControl.
        /// </summary>
        public string Device_OpenDoor(UInt32 deviceID, Int32 doorIndex, Boolean on)
        {
            Int32
                result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_OpenDoor::" + result2;

            result = BS_DoorControl(m_DeviceHandle[connected], doorIndex, on);
            if (result != 0)
                return ErrorMessage(result, "Cannot open door");

            return "";
        } // Device_OpenDoor

        /// <summary>
        /// Disable the device for 30 seconds
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public string Device_Disable(UInt32 deviceID)
        {
            // Disables the device for 30 s on the five listed types and returns "NOT SUPPORTED"
            // for all others.
            Int32
                result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_Disable::" + result2;

            if ( (m_DeviceType[connected] == BS_DEVICE_BIOSTATION)
                || (m_DeviceType[connected] == BS_DEVICE_BIOSTATION_T2) 
                || (m_DeviceType[connected] == BS_DEVICE_FSTATION)
                || (m_DeviceType[connected] == BS_DEVICE_XSTATION)
                || (m_DeviceType[connected] == BS_DEVICE_BIOENTRY_W2)
               )
            {
                result = BS_Disable(m_DeviceHandle[connected], 30);
                if (result != 0)
                    return ErrorMessage(result, "Cannot disable device");
                return "";
            }
            return "NOT SUPPORTED";
        } // Device_Disable

        /// <summary>
        /// Enable the device
        /// </summary>
        /// <param name="deviceID"></param>
        /// <returns></returns>
        public string Device_Enable(UInt32 deviceID)
        {
            // Re-enables the device on the same five types and returns "NOT SUPPORTED" for others.
            Int32
                result = 0;
            Int32 connected = -1;
            string result2 = Device_ConnectIfNecessary(deviceID, out connected);
            if (result2 != "")
                return "Device_Disable::" + result2;

            if ((m_DeviceType[connected] == BS_DEVICE_BIOSTATION) || (m_DeviceType[connected] == BS_DEVICE_BIOSTATION_T2)
                || (m_DeviceType[connected] == BS_DEVICE_FSTATION) || (m_DeviceType[connected] == BS_DEVICE_XSTATION)
                || (m_DeviceType[connected] == BS_DEVICE_BIOENTRY_W2)
               )
            {
                result = BS_Enable(m_DeviceHandle[connected]);
                if (result != 0)
                    return ErrorMessage(result, "Cannot enable device");
                return "";
            }
            return "NOT SUPPORTED";
        } // Device_Enable

        /// <summary>
        /// Sends the firmware file at filePath. Returns "" on success, or the bare SDK code as
        /// text, such as "-1", without the ERROR prefix.
        /// </summary>
        public string FirmwareUpdate(UInt32 dev_id, string filePath)
        {
            Int32 connected = -1;
            string result = Device_ConnectIfNecessary(dev_id, out connected);
            if (result != "")
                return "Device_Disable::" + result;

            Int32 bsresult = 0;
            bsresult = BS_UpgradeEx(m_DeviceHandle[connected], filePath);
            if (bsresult == 0)
            {
                return "";
            }
            else
            {
                return bsresult + "";
            }
        }
        public string logMe(UInt32 dev_id, string msg)
        {
            return "";
        }
        #endregion
        public int GetNrOfDevices()
        {
            return m_NumOfDevice;
        }
        /// <summary>
        /// Returns the file version of this assembly, read from the file at its location.
        /// </summary>
        public string getVersion()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            FileVersionInfo inf = FileVersionInfo.GetVersionInfo(thisAssembly.Location);
            string version = inf.FileVersion;
            return version;
        }
        #region PRIVATE VARIABLES
        /// <summary>
        /// Template data pointer
        /// </summary>
        private byte[] m_TemplateData = null;
        private byte[] m_StillcutData = new byte[512000];
        private byte[] m_FaceTemplate = new byte[250000];
        /// <summary>
        /// Trace text rebuilt by Device_ReadLogs_ByStartTime; it is public so a COM client can read
        /// it after a call.
        /// </summary>
        public String m_DebugStr = "";
        private IntPtr m_userInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FSUserHdrEx)));
        /// <summary>
        /// Each log deletion overwrites this value. After Device_Clear_Logs on an image-log type,
        /// it holds the count from the image deletion.
        /// </summary>
        public int m_deletedCount = 0;                                    // count of deleted log
        #endregion
    } // BioStarScanners
} // namespace
