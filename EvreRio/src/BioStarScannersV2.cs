/*
 * Wraps the BioStar 2 device SDK, reached through API, in a COM automation object that callers use
 * to find devices, connect to them, dump their access setup and push users with fingerprints,
 * faces and cards. Initialise_BSSDK has to run first, because it creates the shared SDK context
 * and the slot arrays that the search and connect methods fill. Each device is recorded in
 * parallel static arrays under one slot index, which later calls find through Device_GetIndex;
 * CollectDevices turns those slots into text. The Collect methods parse SDK text into per-device
 * hashtables, and the AllDevices_Add wrappers all forward to AllDevices_AddTemplateAndFace with
 * their unused inputs blanked. Most methods report failures as ErrorMessage strings rather than
 * exceptions.
 */
namespace EvreRio {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Net;
    using System.Net.Sockets;

    [ClassInterface(ClassInterfaceType.AutoDispatch), Guid("5561e168-5ef9-46a3-80a3-c01f558167c1"), ProgId("EvreRio.BioStarScannersV2")]
    public sealed partial class BioStarScannersV2 : IObjectSafety {
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 1;
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 2;
        private const int S_OK = 0;
        /// <summary>
        /// The unchecked cast is needed because 0x80004005 is above int.MaxValue, so the HRESULT
        /// bit pattern becomes a negative int.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        public const bool m_DEBUGGING_MODE = true;
        /// <summary>
        /// These two values are the connection flags kept in m_DeviceHandle: a slot is set to
        /// HANDLE_CONNECTED after a successful connect and back to HANDLE_INVALID after a
        /// disconnect or a reset.
        /// </summary>
        public const int HANDLE_INVALID = -1;
        public const int HANDLE_CONNECTED = 1;
        public const int TEMPLATE_SIZE = 384;
        public const int MAX_DEVICE = 1024;

        public const int BS_FST_MAX_FACE_TYPE = 5;
        public const int BS_FST_MAX_FACE_TEMPLATE = 25;

        public const int BS_FST_FACETEMPLATE_SIZE = 2000;

        /// <summary>
        /// 1024 * 100 = 102400 bytes.
        /// </summary>
        public const int BS_MAX_IMAGE_SIZE = 1024 * 100;

        private const int USER_PAGE_SIZE = 100;

        /// <summary>
        /// Static, so every instance of the class shares one SDK context. It is allocated once in
        /// Initialise_BSSDK and set back to zero only when BS2_Initialize fails.
        /// </summary>
        private static IntPtr sdkContext = IntPtr.Zero;

        /// <summary>
        /// The five device arrays are parallel: slot i in each one describes the same device, and
        /// only slots below m_NumOfDevice are in use. Because they are static, all instances share
        /// them.
        /// </summary>
        private static uint[] m_DeviceID;
        private static int[] m_DeviceType;
        private static uint[] m_DeviceAddr;
        private static int[] m_DevicePort;
        private static int[] m_DeviceHandle;
        public int m_deletedCount;

        /// <summary>
        /// The supported mask is 3, both bits together, but the enabled mask is 0.
        /// </summary>
        public int GetInterfaceSafetyOptions(ref Guid riid, out int pdwSupportedOptions, out int pdwEnabledOptions) {
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA | INTERFACESAFE_FOR_UNTRUSTED_CALLER;
            pdwEnabledOptions = 0;   // not safe for untrusted scripts: it writes users and cards to devices
            return S_OK;
        }

        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions) {
            // Returns S_OK only when the caller asks to enable no option bits. For example, mask 1
            // with enabled 1 gives E_FAIL, while mask 1 with enabled 0 gives S_OK.
            return (dwOptionSetMask & dwEnabledOptions) == 0 ? S_OK : E_FAIL;   // never made safe for untrusted callers or data
        }

        /// <summary>
        /// Resets the device table and lists, then makes sure the SDK is ready. It returns "" on
        /// success and an ErrorMessage string on failure, so callers test for an empty result.
        /// </summary>
        public String Initialise_BSSDK() {
            int ret;

            m_NumOfDevice = 0;
            m_hTSList = new System.Collections.Hashtable();
            m_hAGList = new System.Collections.Hashtable();

            // Reallocating the arrays throws away every slot from earlier searches. Every handle
            // starts as HANDLE_INVALID, so nothing counts as connected until a connect succeeds.
            m_DeviceID = new uint[MAX_DEVICE];
            m_DeviceType = new int[MAX_DEVICE];
            m_DeviceAddr = new uint[MAX_DEVICE];
            m_DevicePort = new int[MAX_DEVICE];
            m_DeviceHandle = new int[MAX_DEVICE];
            for (int i = 0; i < MAX_DEVICE; i++) {
                m_DeviceHandle[i] = HANDLE_INVALID;
            }

            // An existing context is reused, so calling this method again does not allocate a
            // second one.
            if (sdkContext == IntPtr.Zero) {
                sdkContext = API.BS2_AllocateContext();
            }

            if (sdkContext == IntPtr.Zero) {
                return ErrorMessage(0, "Can't allocate sdk context.");
            }

            ret = API.BS2_Initialize(sdkContext);
            if ((BS2ErrorCode)ret != BS2ErrorCode.BS_SDK_SUCCESS) {
                // When initialisation fails, the context is released and cleared so that the next
                // call allocates a new one instead of reusing a broken one.
                API.BS2_ReleaseContext(sdkContext);
                sdkContext = IntPtr.Zero;
                return ErrorMessage(ret, "SDK initialization failed.");
            }

            return "";
        }

        public uint GetUINTFromIP(string p_ip) {
            IPAddress ip = IPAddress.Parse(p_ip);
            byte[] byteIP = ip.GetAddressBytes();
            return (uint)BitConverter.ToInt32(byteIP, 0);
        }

        /// <summary>
        /// Broadcasts a search over the local network. The shared common step then reads the
        /// results.
        /// </summary>
        public String SearchDevice_InLAN() {
            int ret;

            ret = API.BS2_SearchDevices(sdkContext);
            if ((BS2ErrorCode)ret != BS2ErrorCode.BS_SDK_SUCCESS) {
                return ErrorMessage(ret, "Got error on BS2_SearchDevices.");
            }
            return SearchDevice_InLAN_Common();
        }

        public String SearchDevice_InLANExt(string ip) {
            // The IP is copied to unmanaged ANSI memory for the native call and freed right after
            // it, before the result code is checked.
            IntPtr ipPtr = Marshal.StringToHGlobalAnsi(ip);
            BS2ErrorCode rc = (BS2ErrorCode)API.BS2_SearchDevicesEx(sdkContext, ipPtr);
            Marshal.FreeHGlobal(ipPtr);
            if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                return ErrorMessage((int)rc, "Got error on BS2_SearchDevicesEx.");
            }
            return SearchDevice_InLAN_Common();
        }

        /// <summary>
        /// Copies what the SDK found into slots 0 to m_NumOfDevice-1, overwriting earlier entries.
        /// m_DeviceHandle is left unchanged, so connection flags stay on whatever slot they were
        /// on.
        /// </summary>
        public String SearchDevice_InLAN_Common() {
            IntPtr deviceIDBuf = IntPtr.Zero;
            BS2ErrorCode rc;
            uint DeviceID = 0;

            // The SDK fills m_NumOfDevice directly, so the device count becomes its value even
            // before the loop runs.
            rc = (BS2ErrorCode)API.BS2_GetDevices(sdkContext, out deviceIDBuf, out m_NumOfDevice);
            if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                return ErrorMessage((int)rc, "Got error on BS2_GetDevices.");
            }

            if (m_NumOfDevice > 0) {
                BS2SimpleDeviceInfo deviceInfo;
                for (uint i = 0; i < m_NumOfDevice; i++) {
                    // The buffer is a packed array of 4-byte IDs, so entry i sits at byte offset
                    // i*4.
                    DeviceID = Convert.ToUInt32(Marshal.ReadInt32(deviceIDBuf, (int)(i * sizeof(uint))));
                    rc = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, DeviceID, out deviceInfo);
                    if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                        // Releases the ID buffer before the early return. On this path the arrays
                        // are left partly filled.
                        API.BS2_ReleaseObject(deviceIDBuf);
                        return ErrorMessage((int)rc, "Can't get device information.");
                    }
                    m_DeviceID[i] = DeviceID;
                    m_DeviceType[i] = deviceInfo.type;
                    m_DevicePort[i] = deviceInfo.port;
                    m_DeviceAddr[i] = deviceInfo.ipv4Address;

                    // devicesInfo keeps the first info seen for each ID, and a later search does
                    // not replace it.
                    if (!devicesInfo.ContainsKey(DeviceID)) {
                        devicesInfo.Add(DeviceID, deviceInfo);
                    }
                }
            }

            API.BS2_ReleaseObject(deviceIDBuf);

            return CollectDevices();
        }

        public string CloseInternalUDP() {
            return "";
        }

        public String SearchDevice_ByIP(string ip, int port) {
            return SearchDevice_ByIP2(ip, port, 0, false);
        }

        /// <summary>
        /// Connects to the device at ip:port, records it in a slot and then either keeps the
        /// connection with focus set or drops it. When p_deviceID is not zero, the device that
        /// answers must report that ID.
        /// </summary>
        public String SearchDevice_ByIP2(string ip, int port, UInt32 p_deviceID, bool setFocus) {
            try {
                // A device that is already marked connected is disconnected first, so the
                // reconnect starts from a clean state.
                if (p_deviceID != 0) {
                    int vIndex = Device_GetIndex(p_deviceID);
                    if (vIndex >= 0) {
                        if (m_DeviceHandle[vIndex] != HANDLE_INVALID) {
                            Device_Disconnect(p_deviceID);
                        }
                    }
                }

                uint returnedDeviceID = 0;
                int returnedType = 0;
                string rez = "";
                BS2ErrorCode rc = 0;
                int n = 0;

                IntPtr conn_ip = Marshal.StringToHGlobalAnsi(ip);

                // Tries up to SDKRetriesMax times and sleeps SDKRetriesTimeout after each failed
                // try, including the last one. The log numbers the tries from 0.
                while (n++ < SDKRetriesMax) { 
                    rc = (BS2ErrorCode)API.BS2_ConnectDeviceViaIP(sdkContext, conn_ip, (ushort)port, out returnedDeviceID);
                    logMe(p_deviceID, (n - 1).ToString() + "x BS2_ConnectDeviceViaIP = " + rc.ToString());
                    if (rc == BS2ErrorCode.BS_SDK_SUCCESS) break;
                    Sleep2(SDKRetriesTimeout);
                }
                // The unmanaged copy of the IP is freed whether or not any try succeeded.
                Marshal.FreeHGlobal(conn_ip);

                if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                    return ErrorMessage((int)rc, "Can't get DEVICE ID for IP=" + ip);
                }

                if (p_deviceID != 0 && returnedDeviceID != 0) {
                    if (p_deviceID != returnedDeviceID) {
                        // When the device answering at this address has a different ID, that
                        // connection is closed so it is not left open under the wrong identity.
                        API.BS2_DisconnectDevice(sdkContext, returnedDeviceID);
                        return ErrorMessage((int)rc, "Different device ID: " + p_deviceID.ToString() + "<>" + returnedDeviceID.ToString());
                    }
                }

                uint useIndexIfFound = 0;
                bool found = false;

                // Looks for an existing slot by ID. A stored port of 0, which a LAN search can
                // leave, is replaced by the port that just worked.
                if (m_NumOfDevice > 0) {
                    for (uint i = 0; i < m_NumOfDevice; i++) {
                        if (m_DeviceID[i] == returnedDeviceID) {
                            useIndexIfFound = i;
                            found = true;
                            if (m_DevicePort[i] == 0) {
                                m_DevicePort[i] = port;
                            }
                            m_DeviceHandle[i] = HANDLE_CONNECTED;
                        }
                    }
                }

                // An unknown device is added in the next free slot. Its info comes from the
                // devicesInfo cache when present, otherwise from the SDK, and a new SDK result is
                // cached for later calls.
                if (found == false) {
                    BS2SimpleDeviceInfo deviceInfo;

                    if (devicesInfo.ContainsKey(returnedDeviceID)) {
                        deviceInfo = devicesInfo[returnedDeviceID];
                    }
                    else {
                        rc = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, returnedDeviceID, out deviceInfo);
                        if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                            return ErrorMessage((int)rc, "Can't get device information.");
                        }
                        devicesInfo.Add(returnedDeviceID, deviceInfo);
                    }

                    returnedType = deviceInfo.type;
                    useIndexIfFound = m_NumOfDevice;
                    m_DeviceType[m_NumOfDevice] = returnedType;
                    // The address stored here comes from the given IP string, not from the SDK
                    // info, so it matches the address that was actually used to connect.
                    m_DeviceAddr[m_NumOfDevice] = GetUINTFromIP(ip);
                    m_DevicePort[m_NumOfDevice] = port;
                    m_DeviceID[m_NumOfDevice] = returnedDeviceID;
                    m_DeviceHandle[m_NumOfDevice] = HANDLE_CONNECTED;
                    m_NumOfDevice++;
                }

                // With setFocus, the slot becomes the focused device and the method returns "".
                // Without it, the device is disconnected at once and only its slot data is kept.
                if (setFocus) {
                    SetDevice_Focus(useIndexIfFound);
                    rez = "";
                } else {
                    try {
                        API.BS2_DisconnectDevice(sdkContext, returnedDeviceID);
                    } catch {
                        
                    }
                    // Disconnect errors are swallowed, and the flag is cleared in either case so
                    // the next use connects again.
                    m_DeviceHandle[useIndexIfFound] = HANDLE_INVALID; //we can know, if we try to connect we need re-init
                    // The result on this path is a fixed non-empty text, not "".
                    rez = "no need to return CollectDevices(), setFocus is always true";
                }

                return rez;

            } catch (Exception ex) {
                // The device ID is used as the error code here because no SDK code is available in
                // this handler.
                return ErrorMessage((int)p_deviceID, "Exception in SearchDevice_ByIP2: " + ex.Message);
            }
        }
        /// <summary>
        /// Connects using master_deviceID instead of p_deviceID, clears the slave list and then
        /// appends the slave search result to the connect result.
        /// </summary>
        public String SearchDevice_ByIP2_Slave(string ip, int port, UInt32 p_deviceID, bool setFocus, UInt32 master_deviceID) {
            string rez = SearchDevice_ByIP2(ip, port, master_deviceID, setFocus);
            initSlaveList();
            rez += searchSlave(master_deviceID, false);
            return rez;
        }
        /// <summary>
        /// Same as the slave variant, but the slave list is not reset before searchSlave runs.
        /// </summary>
        public String SearchDevice_ByIP2_Master(string ip, int port, UInt32 p_deviceID, bool setFocus) {
            string rez = SearchDevice_ByIP2(ip, port, p_deviceID, setFocus);
            rez += searchSlave(p_deviceID, false);
            return rez;
        }

        private String CollectDevices() {
            string returnedString = "";
            string deviceString;

            if (m_NumOfDevice == 0) {
                return ErrorMessage(HANDLE_INVALID, "Can't find any device!");
            }

            for (int i = 0; i < m_NumOfDevice; i++) {
                deviceString = API.productNameDictionary[(BS2DeviceTypeEnum)m_DeviceType[i]];
                // The IP is unpacked from the low byte up, which reverses the packing done in
                // GetUINTFromIP.
                deviceString += "^^" + ((m_DeviceAddr[i] >> 0) & 255);
                deviceString += "." + ((m_DeviceAddr[i] >> 8) & 255);
                deviceString += "." + ((m_DeviceAddr[i] >> 16) & 255);
                deviceString += "." + ((m_DeviceAddr[i] >> 24) & 255);

                deviceString += "^^" + m_DeviceID[i];
                returnedString += (returnedString == "" ? "" : "|");
                returnedString += deviceString;
            }

            return returnedString;
        }

        /// <summary>
        /// Connects when needed, then logs a dump of access groups, access levels and schedules.
        /// With when set to "before", an empty log entry is written first, so the log shows where
        /// the before-dump starts.
        /// </summary>
        public String logDeviceContent(UInt32 deviceID, string when) {
            String rez = "";
            try {
                int vIdxStatus;
                string connError = Device_ConnectIfNecessary(deviceID, out vIdxStatus);
                if (connError != "") { return "logDeviceContent::" + connError; }
                int vIndex = Device_GetIndex(deviceID);
                if (vIndex == HANDLE_INVALID) { return ErrorMessage((int)deviceID, "logDeviceContent Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]"); }

                if (when == "before") {
                    logMeZendenia(deviceID, "");
                }
                // Each part starts with "\r\n" and a tag such as AG:, so the combined text splits
                // into one line for each kind of data.
                rez = logDevice_GetAll_AccessGroups(vIndex) + " " + logDevice_GetAll_AccessLevels(vIndex) + " " + logDevice_GetAll_TimeSchedules(vIndex);
                logMeZendenia(deviceID, rez);

            } catch (Exception ex) { return ErrorMessage((int)deviceID, "logDeviceContent Exception:" + ex.Message); }
            return rez;
        }
        /// <summary>
        /// Walks the native array of access groups by struct size and formats each group as
        /// [id;name;levels]. For example, two groups give "\r\nAG:2[1;Main;1,3][2;Night;]".
        /// </summary>
        public String logDevice_GetAll_AccessGroups(int idx) {
            IntPtr ptr = IntPtr.Zero;
            UInt32 pNumberOfAccessGroup = 0;
            BS2ErrorCode rc = BS2ErrorCode.BS_SDK_SUCCESS;

            rc = (BS2ErrorCode)API.BS2_GetAllAccessGroup(sdkContext, m_DeviceID[idx], out ptr, out pNumberOfAccessGroup);
            if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                return ErrorMessage((int)rc, "Got error. Cannot read logDevice_GetAll_AccessGroups");
            }
            String returnedString = "";
            String levels = "";
            if (pNumberOfAccessGroup > 0) {
                IntPtr objBuf = ptr;
                int objSize = Marshal.SizeOf(typeof(BS2AccessGroup));
                // Each struct is copied out of native memory, and the pointer then moves forward
                // by the managed size of BS2AccessGroup, so this layout must match the native
                // struct.
                for (int i = 0; i < pNumberOfAccessGroup; i++) {
                    BS2AccessGroup vAg = (BS2AccessGroup)Marshal.PtrToStructure(objBuf, typeof(BS2AccessGroup));
                    // Names are fixed-size UTF-8 byte arrays padded with NULs, which are trimmed.
                    returnedString += "[" + vAg.id + ";" + System.Text.Encoding.UTF8.GetString(vAg.name).TrimEnd('\0') + ";";
                    levels = "";
                    if (vAg.numOflevelUnion.numAccessLevels > 0) {
                        // Scans all 128 slots rather than only the first numAccessLevels entries,
                        // and treats 0 as an empty slot.
                        for (int k = 0; k < 128; k++) {
                            if (vAg.levelUnion.accessLevels[k] != 0) { levels += (levels == "" ? "" : ",") + vAg.levelUnion.accessLevels[k].ToString(); }
                        }
                    }
                    returnedString += levels + "]";
                    objBuf = (IntPtr)((Int64)objBuf + objSize);
                }
                // The SDK buffer is released only when the count is above zero.
                API.BS2_ReleaseObject(ptr);
            }
            return "\r\nAG:" + pNumberOfAccessGroup.ToString() + returnedString;
        }
        /// <summary>
        /// Same walk as for access groups, but for access levels: it lists the nonzero door
        /// schedule IDs from 128 slots, for example "\r\nAL:1[5;Office;2,7]".
        /// </summary>
        public String logDevice_GetAll_AccessLevels(int idx) {
            IntPtr ptr = IntPtr.Zero;
            UInt32 pNumberOfAccessLevels = 0;
            BS2ErrorCode rc = BS2ErrorCode.BS_SDK_SUCCESS;

            rc = (BS2ErrorCode)API.BS2_GetAllAccessLevel(sdkContext, m_DeviceID[idx], out ptr, out pNumberOfAccessLevels);
            if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                return ErrorMessage((int)rc, "Got error. Cannot read logDevice_GetAll_AccessLevels");
            }
            String returnedString = "";
            String schedules = "";
            if (pNumberOfAccessLevels > 0) {
                IntPtr objBuf = ptr;
                int objSize = Marshal.SizeOf(typeof(BS2AccessLevel));
                for (int i = 0; i < pNumberOfAccessLevels; i++) {
                    BS2AccessLevel vAl = (BS2AccessLevel)Marshal.PtrToStructure(objBuf, typeof(BS2AccessLevel));
                    returnedString += "[" + vAl.id + ";" + System.Text.Encoding.UTF8.GetString(vAl.name).TrimEnd('\0') + ";";
                    schedules = "";
                    if (vAl.numDoorSchedules > 0) {
                        for (int k = 0; k < 128; k++) {
                            if (vAl.doorSchedules[k].scheduleID != 0) { schedules += (schedules == "" ? "" : ",") + vAl.doorSchedules[k].scheduleID.ToString(); }
                        }
                    }
                    returnedString += schedules + "]";
                    objBuf = (IntPtr)((Int64)objBuf + objSize);
                }
                API.BS2_ReleaseObject(ptr);
            }
            return "\r\nAL:" + pNumberOfAccessLevels.ToString() + returnedString;
        }
        /// <summary>
        /// Uses the CSP_ wrapper, which returns a managed array, so entries are indexed directly
        /// with no pointer walk and no ReleaseObject.
        /// </summary>
        public String logDevice_GetAll_TimeSchedules(int idx) {
            CSP_BS2Schedule[] ptr2 = new CSP_BS2Schedule[] { };
            UInt32 pNumberOfTS = 0;
            BS2ErrorCode rc = BS2ErrorCode.BS_SDK_SUCCESS;

            rc = API.CSP_BS2_GetAllAccessSchedule(sdkContext, m_DeviceID[idx], out ptr2, out pNumberOfTS);
            if (rc != BS2ErrorCode.BS_SDK_SUCCESS) {
                return ErrorMessage((int)rc, "Got error. Cannot read logDevice_GetAll_TimeSchedules");
            }
            String returnedString = "";
            if (pNumberOfTS > 0) {
                for (int i = 0; i < pNumberOfTS; i++) {
                    CSP_BS2Schedule vTs = ptr2[i];
                    returnedString += "[" + vTs.id + ";" + System.Text.Encoding.UTF8.GetString(vTs.name).TrimEnd('\0') + "]";
                }
            }
            return "\r\nTS:" + pNumberOfTS.ToString() + returnedString;
        }
        /// <summary>
        /// Rebuilds the per-device schedule list from the device. The list under the key
        /// "_"+deviceID is emptied before connecting, so it stays empty if any later step fails.
        /// </summary>
        public string Collect_All_TS(uint deviceID) {
            if (m_hTSList.Contains("_" + deviceID.ToString())) { m_hTSList.Remove("_" + deviceID.ToString()); }
            m_hTSList.Add("_" + deviceID.ToString(), new System.Collections.Hashtable());
            string toScreen = "";
            try {
                int vIndex = -1;
                int vIndexStatus = -1;
                string connError = Device_ConnectIfNecessary(deviceID, out vIndexStatus);
                if (connError != "") { return ErrorMessage((int)deviceID, "Collect_All_TS::" + connError); }

                vIndex = Device_GetIndex(deviceID);
                if (vIndex == -1) { return ErrorMessage((int)deviceID, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]"); }

                toScreen = Device_GetAll_TimeSchedules(vIndex);
            } catch (Exception ex) { return ErrorMessage((int)deviceID, "Collect_All_TS Exception:" + ex.Message); }
            // Results beginning with "ERR" are passed back unchanged, and an empty result returns
            // "" with nothing added.
            if (toScreen != null && toScreen.StartsWith("ERR") == true) {
                return toScreen;
            }
            if (toScreen == "") {return "";}
            // Expects "count|entry~~^~~entry", where each entry is "a^^b#...". For example,
            // "2|5^^12#x~~^~~7^^3#y" calls AddTSInList(deviceID, 12, 5) and AddTSInList(deviceID,
            // 3, 7).
            string[] toScreenGroups = toScreen.Split('|');
            int count = 0;
            int.TryParse(toScreenGroups[0], out count);
            if (count > 0) {
                foreach (string bulk in toScreenGroups[1].Split(new string[] { "~~^~~" }, StringSplitOptions.None)) {
                    string[] toScreenGroupVal = bulk.Split(new string[] { "^^" }, StringSplitOptions.None);
                    string nameTest = toScreenGroupVal[0];
                    string id_ = toScreenGroupVal[1].Split('#')[0];
                    int id = 0; int.TryParse(id_, out id);
                    int namet = 0; int.TryParse(nameTest, out namet);
                    // An entry is added only when both fields parse to nonzero integers. Text that
                    // does not parse becomes 0 and is skipped.
                    if (namet != 0 && id != 0) {
                        AddTSInList(deviceID, id, namet);
                    }
                }
            }
            return toScreen;
        }

        /// <summary>
        /// Same flow as Collect_All_TS, but for access groups kept in m_hAGList.
        /// </summary>
        public string Collect_All_AG(uint deviceID) {
            if (m_hAGList.Contains("_" + deviceID.ToString())) { m_hAGList.Remove("_" + deviceID.ToString()); }
            m_hAGList.Add("_" + deviceID.ToString(), new System.Collections.Hashtable());
            string toScreen = "";
            try {
                int vIndex = -1;
                int vIndexStatus = -1;
                string connError = Device_ConnectIfNecessary(deviceID, out vIndexStatus);
                if (connError != "") { return ErrorMessage((int)deviceID, "Collect_All_AG::" + connError); }

                vIndex = Device_GetIndex(deviceID);
                if (vIndex == -1) { return ErrorMessage((int)deviceID, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]"); }

                toScreen = Device_GetAll_AccessGroups(vIndex);
            } catch (Exception ex) { return ErrorMessage((int)deviceID, "Collect_All_TS Exception:" + ex.Message); }
            if (toScreen != null && toScreen.StartsWith("ERR") == true) {
                return toScreen;
            }
            if (toScreen == "") { return ""; }
            string[] toScreenGroups = toScreen.Split('|');
            int count = 0;
            int.TryParse(toScreenGroups[0], out count);
            if (count > 0) {
                foreach (string bulk in toScreenGroups[1].Split(new string[] { "~~^~~" }, StringSplitOptions.None)) {
                    // Here an entry is "id^^name#...". For example, "1|4^^Staff#..." calls
                    // AddAGInList(deviceID, "Staff", 4). Entries with id 0 or an empty name are
                    // skipped.
                    string[] toScreenGroupVal = bulk.Split(new string[] { "^^" }, StringSplitOptions.None);
                    string id_ = toScreenGroupVal[0];
                    string name = toScreenGroupVal[1].Split('#')[0];
                    int id = 0; int.TryParse(id_, out id);
                    if (id != 0 && name != "") {
                        AddAGInList(deviceID, name, id);
                    }
                }
            }
            return toScreen;
        }

        /// <summary>
        /// Builds a 32-byte card buffer: the custom part goes first unless it is "0", then the card
        /// number's two-character pairs in reverse order, all left-padded with '0' to 64 hex
        /// digits.
        /// </summary>
        public static byte[] createCard(string cardID, string cardCustom) {
            //Logical order of cards is: FC + CustomID + CardNo
            string fetch = cardCustom != "0" ? cardCustom : "";
            // For example, cardID "123456" with custom "AB" gives "AB563412", so the buffer ends
            // with the bytes AB 56 34 12. With an odd length, the first character stands alone at
            // the end: "12345" gives "45231".
            for (int i = cardID.Length; i > 0; i -= 2) {
                if ((i - 2) >= 0) {
                    fetch += cardID[i - 2] + cardID[i - 1].ToString();
                }
                else {
                    fetch += cardID[i - 1].ToString();
                }
            }

            // When fetch is already 64 characters or longer, diff is zero or negative and no
            // padding is added. Only the first 64 characters are converted.
            int diff = 64 - fetch.Length;
            for (int i = 0; i < diff; i++) fetch = "0" + fetch;

            Byte[] rez = new Byte[64 / 2];

            for (int i = 0, j = 0; i < 64; i += 2, j++) {
                // Each pair is parsed as hex, so any character that is not a hex digit makes
                // Convert.ToByte throw a FormatException.
                rez[j] = Convert.ToByte(fetch.Substring(i, 2), 16);
            }

            return rez;
        }

        /// <summary>
        /// Face-only entry point: the fingerprint data, finger count, the two fc values and the two
        /// duress flags are passed as empty or zero, then hasfaces, countfaces and the five
        /// header/image/template sets, and finally empty extraCards and cardQR.
        /// </summary>
        public String AllDevices_AddFaceTemplate(string deviceslist, uint hasfaces, uint countfaces, 
            string header1, string image1, string template1,
            string header2, string image2, string template2,
            string header3, string image3, string template3,
            string header4, string image4, string template4,
            string header5, string image5, string template5,
            uint userID, string userName, string userPwd, int adminLevel, int securityLevel, string sd,
            string ed, ushort authMode, string accessGroup, byte cardType, string cardID, string cardCustom) {
            return AllDevices_AddTemplateAndFace(deviceslist, userID, userName, userPwd, adminLevel, securityLevel, sd,
                ed, authMode, accessGroup, cardType, cardID, cardCustom, "", "", 0, 0, 0, 0, 0, hasfaces, countfaces,
                header1, image1, template1, header2, image2, template2, header3, image3, template3, header4, image4, template4, header5, image5, template5,
                "", "");
        }

        /// <summary>
        /// Fingerprint-only entry point: hasfaces and countfaces are 0, and the 17 trailing empty
        /// strings stand for the 15 face fields plus extraCards and cardQR.
        /// </summary>
        public String AllDevices_AddTemplate(string deviceslist, string stemplateData1, string stemplateData2, 
            uint userID, string userName, string userPwd, int fingerprints, int fc1, int fc2,  
            int adminLevel, int securityLevel, string sd, string ed, byte duress1, byte duress2, ushort authMode, string accessGroup, byte cardType, string cardID, string cardCustom) {
            return AllDevices_AddTemplateAndFace(deviceslist, userID, userName, userPwd, adminLevel, securityLevel, sd, 
                ed, authMode, accessGroup, cardType, cardID, cardCustom, stemplateData1, stemplateData2, fingerprints, fc1, fc2, duress1, duress2, 0, 0,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "");
        }
        /// <summary>
        /// Same as AllDevices_AddTemplate, except that extraCards is passed through and only cardQR
        /// stays empty.
        /// </summary>
        public String AllDevices_AddTemplate_ExtraCards(string deviceslist, string stemplateData1, string stemplateData2,
            uint userID, string userName, string userPwd, int fingerprints, int fc1, int fc2,
            int adminLevel, int securityLevel, string sd, string ed, byte duress1, byte duress2, ushort authMode, string accessGroup, byte cardType, string cardID, string cardCustom, string extraCards) {
            return AllDevices_AddTemplateAndFace(deviceslist, userID, userName, userPwd, adminLevel, securityLevel, sd,
                ed, authMode, accessGroup, cardType, cardID, cardCustom, stemplateData1, stemplateData2, fingerprints, fc1, fc2, duress1, duress2, 0, 0,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                extraCards, "");
        }
        /// <summary>
        /// Same as the extra-cards variant, with cardQR passed through as well. The face fields
        /// stay empty.
        /// </summary>
        public String AllDevices_AddTemplate_CardQR(string deviceslist, string stemplateData1, string stemplateData2,
            uint userID, string userName, string userPwd, int fingerprints, int fc1, int fc2,
            int adminLevel, int securityLevel, string sd, string ed, byte duress1, byte duress2, ushort authMode, string accessGroup, byte cardType, string cardID, string cardCustom,
            string extraCards, string cardQR) {
            return AllDevices_AddTemplateAndFace(deviceslist, userID, userName, userPwd, adminLevel, securityLevel, sd,
                ed, authMode, accessGroup, cardType, cardID, cardCustom, stemplateData1, stemplateData2, fingerprints, fc1, fc2, duress1, duress2, 0, 0,
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                extraCards, cardQR);
        }
    }
}
