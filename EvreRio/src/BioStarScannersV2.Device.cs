/*
 * Wraps device-level operations of a device SDK, reached through the API class, for one partial
 * class. Known devices are held in parallel arrays indexed together: m_DeviceID, m_DeviceAddr,
 * m_DevicePort and m_DeviceHandle, with m_NumOfDevice entries in use. Most public operations first
 * call Device_ConnectIfNecessary, which finds the slot with Device_GetIndex and connects over IPv4
 * when the slot's handle is HANDLE_INVALID. They then issue one or more SDK calls on sdkContext
 * and return a string: empty or delimited data on success, or ErrorMessage text on failure.
 * Buffers that the SDK allocates are walked with Marshal.PtrToStructure and handed back with
 * BS2_ReleaseObject.
 */
using System;

using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;


namespace EvreRio
{
    public sealed partial class BioStarScannersV2 : IObjectSafety
    {

        /// <summary>
        /// Scans only the first m_NumOfDevice slots in order, so a duplicated ID resolves to its
        /// first slot. Returns -1 when the ID is not registered; callers treat -1 as "unknown
        /// device".
        /// </summary>
        public int Device_GetIndex(uint deviceID)
        {
            for (int i = 0; i < m_NumOfDevice; i++)
                if (m_DeviceID[i] == deviceID)
                    return i;
            return -1;
        }

        /// <summary>
        /// Acts only on a registered slot whose handle is not HANDLE_INVALID. When the ID is
        /// unknown, ErrorMessage gets -1 as its code. When the slot is already disconnected, it
        /// gets the slot index instead.
        /// </summary>
        public string Device_Disconnect(uint deviceID)
        {
            int index = Device_GetIndex(deviceID);
            if (index >= 0 && m_DeviceHandle[index] != HANDLE_INVALID)
            {
                int result = API.BS2_DisconnectDevice(sdkContext, deviceID);
                if (result != (int)BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage(result, "Can't disconnect from [" + deviceID.ToString() + " :: " + m_DeviceID[index].ToString() + "]");
                // Clearing the slot makes Device_IsConnected return -1, so the next
                // Device_ConnectIfNecessary reconnects. On SDK failure this line is skipped and
                // the slot keeps its connected mark.
                m_DeviceHandle[index] = HANDLE_INVALID;
                return "";
            }
            return ErrorMessage(index, "Device_GetIndex: Can't find connected device [" + deviceID.ToString() + "]!");
        }

        
        /// <summary>
        /// Same guard and SDK call as Device_Disconnect.
        /// </summary>
        public string Device_Disconnect_EasyConnect(uint deviceID)
        {
            int index = Device_GetIndex(deviceID);
            if (index >= 0 && m_DeviceHandle[index] != HANDLE_INVALID)
            {
                int result = API.BS2_DisconnectDevice(sdkContext, deviceID);
                if (result != (int)BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage(result, "Can't disconnect from [" + deviceID.ToString() + " :: " + m_DeviceID[index].ToString() + "]");
                m_DeviceHandle[index] = HANDLE_INVALID;
                // These removals run only after the SDK disconnect has succeeded. Each one drops
                // this device's entry from a per-device collection keyed by deviceID.
                devicesInfo.Remove(deviceID);
                userBlobBufferByDeviceId.Remove(deviceID);
                userBlobCountByDeviceId.Remove(deviceID);
                operatorsBufferByDeviceId.Remove(deviceID);
                operatorsBufferNOTByDeviceId.Remove(deviceID);
                usersToClearByDeviceId.Remove(deviceID);
                m_slave_master.Remove(deviceID);
                m_hTSList.Remove(deviceID);
                m_hAGList.Remove(deviceID);
                return "";
            }
            return ErrorMessage(index, "Device_GetIndex: Can't find connected device [" + deviceID.ToString() + "]!");
        }

       /// <summary>
       /// The device must already be registered in the slot arrays, since nothing here adds it. The
       /// current handle is not checked, so calling this on a connected slot attempts a second
       /// connection.
       /// </summary>
       public string Device_Connect(uint deviceID)
        {

            // Find device in the known devices.
           int index = Device_GetIndex(deviceID);
           if (index == -1)
                return ErrorMessage(index, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");
            uint connectHandle;



            string addr = (m_DeviceAddr[index] & 0xFF).ToString() + '.' + ((m_DeviceAddr[index] >> 8) & 0xFF).ToString() + '.' + ((m_DeviceAddr[index] >> 16) & 0xFF).ToString() + '.' + ((m_DeviceAddr[index] >> 24) & 0xFF).ToString();
            // The native call needs an ANSI C string in unmanaged memory. It is freed straight
            // after the call whatever the result, so the pointer must not be used later.
            IntPtr ipv4Address = Marshal.StringToHGlobalAnsi(addr);

            // Try to connect to device
            BS2ErrorCode result =  (BS2ErrorCode)API.BS2_ConnectDeviceViaIP(sdkContext, ipv4Address, (ushort)m_DevicePort[index], out connectHandle);
            Marshal.FreeHGlobal(ipv4Address);



            // The returned connectHandle is not kept. The slot only gets the HANDLE_CONNECTED
            // marker, and on failure the slot is left unchanged.
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return ErrorMessage((int)result, "Can't connect to deviceGRRRRR");
            m_DeviceHandle[index] = HANDLE_CONNECTED;
            return "";
        }
        /// <summary>
        /// The result of Device_ConnectIfNecessary is ignored here, and only the later index lookup
        /// can stop the method. The user ID list is fetched just for its count, so the buffer is
        /// released at once.
        /// </summary>
        public string Device_Count_Users(uint deviceID)
        {
            int idx = -1;
            Device_ConnectIfNecessary(deviceID, out idx);
            int index = Device_GetIndex(deviceID);
            if (index == -1)
                return ErrorMessage(index, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");
            IntPtr usersPtr = IntPtr.Zero;
            uint numUsers = 0;
            API.IsAcceptableUserID mask = null;
            int result = API.BS2_GetUserList(sdkContext, deviceID, out usersPtr, out numUsers, mask);
            API.BS2_ReleaseObject(usersPtr);
            // Only a return value of 1 counts as success. Every other SDK result is reported as
            // the string "-2", not as an ErrorMessage.
            if (result == 1)
                return numUsers.ToString(); //NumberOfUsers
            else
                return (-2).ToString();
        }
        /// <summary>
        /// Counts biometric templates by loading every user's full record and summing numFingers
        /// and numFaces. It does not connect first, so the caller must already hold a connection.
        /// </summary>
        public string Device_Count_Templates(uint deviceID)
        {
            try { 
                int templatesCount = 0;

                int index = Device_GetIndex(deviceID);
                if (index == -1)
                    return ErrorMessage(index, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");
                IntPtr usersPtr = IntPtr.Zero;
                uint numUsers = 0;
                API.IsAcceptableUserID mask = null;
                int result = API.BS2_GetUserList(sdkContext, deviceID, out usersPtr, out numUsers, mask);
                if (result == 1)
                {
                    if (numUsers > 0)
                    {
                        IntPtr userPtr = usersPtr;
                        var allUsers = new BS2UserFaceExBlob[USER_PAGE_SIZE];
                        Console.WriteLine("Number of users : ({0}).", numUsers);
                        uint remain = numUsers;
                        // Pages through the ID list. For example, with a page size of 100, 250
                        // users are read as pages of 100, 100 and 50, and remain falls 250, 150,
                        // 50, 0.
                        for (uint offset = 0; offset < numUsers; offset += USER_PAGE_SIZE)
                        {
                            uint numPage = remain;
                            if (numPage > USER_PAGE_SIZE)
                            {
                                numPage = USER_PAGE_SIZE;
                            }
                            // allUsers is reused for every page. Only the first numPage entries
                            // are current, which is why the inner loop stops at numPage.
                            if (API.BS2_GetUserDatasFaceEx(sdkContext, deviceID, userPtr, numPage, allUsers, 1) == 1)
                            {
                                for (int j = 0; j < numPage; j++)
                                {								
                                    templatesCount += allUsers[j].user.numFingers + allUsers[j].user.numFaces;
                                }
                                remain -= numPage;
                                // The list is a contiguous array of fixed-width IDs, each
                                // BS2_USER_ID_SIZE bytes long. Advancing by numPage IDs therefore
                                // points userPtr at the first ID of the next page.
                                userPtr += (int)(numPage * BS2Environment.BS2_USER_ID_SIZE);
                            }
                            else
                            {
                                // The list buffer is released before the early return. Note that
                                // the error code passed here is the slot index, not the SDK
                                // result.
                                API.BS2_ReleaseObject(usersPtr);
                                return ErrorMessage(index, "BS2_GetUserList: Can't get user list for [" + deviceID.ToString() + "]");
                            }
                        }
                        API.BS2_ReleaseObject(usersPtr);
                        return templatesCount.ToString(); //NumberOfUsers..
                    }
                    else
                        return "0";
                }
                else
                    return (-2).ToString();
            }
            catch(Exception e)
            {
                // Any exception is turned into an ErrorMessage that uses the device ID as its
                // code.
                return ErrorMessage((int) deviceID, "Exception Device_Count_Templates" + e.Message);
            }
        }
        /// <summary>
        /// Joins the user count and template count with "*****". Either half may itself be an error
        /// string or "-2".
        /// </summary>
        public string Device_Count_Elements(uint deviceID)
        {
            return Device_Count_Users(deviceID) + "*****" + Device_Count_Templates(deviceID);
        }
        /// <summary>
        /// The parameter is a slot index into m_DeviceID, not a device ID. Returns -1 on SDK
        /// failure; otherwise it returns the count and releases the schedule buffer.
        /// </summary>
        int Device_Count_TimeSchedules(uint i)
        {
            IntPtr usersPtr = IntPtr.Zero;
            uint numSchedules = 0;
            // TS are common to all devices
            if (API.BS2_GetAllAccessSchedule(sdkContext, m_DeviceID[i], out usersPtr, out numSchedules) != (int)BS2ErrorCode.BS_SDK_SUCCESS)
                return -1;
            else
            {
                API.BS2_ReleaseObject(usersPtr);
                return (int)numSchedules;
            }
        }
        /// <summary>
        /// Takes a slot index like Device_Count_TimeSchedules and returns -1 when the SDK call
        /// fails. The group buffer is only read for its count.
        /// </summary>
        int Device_Count_AccessGroups(uint i)
        {

            IntPtr groupsPtr = IntPtr.Zero;
            uint numGroups = 0;
            if (API.BS2_GetAllAccessGroup(sdkContext, m_DeviceID[i], out groupsPtr, out numGroups) != (int)BS2ErrorCode.BS_SDK_SUCCESS)
                return -1;
            else
            {
                API.BS2_ReleaseObject(groupsPtr);
                return  (int) numGroups;
            }
        }
       
        /// <summary>
        /// Returns "id[[]]name" pairs joined by "(())". For example, groups 1 "Staff" and 2 "Night"
        /// give "1[[]]Staff(())2[[]]Night". An empty string means the device reported no groups.
        /// </summary>
        public string DeviceGetAllAccessGroup(uint deviceID)
        {
            int index = -1;
            Device_ConnectIfNecessary(deviceID, out index);

            index = Device_GetIndex(deviceID);
            if (index == -1)
                return ErrorMessage(index, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");

            string sRetValue = "";
            IntPtr groupsPtr = IntPtr.Zero;
            uint numGroups = 0;
            if (API.BS2_GetAllAccessGroup(sdkContext, deviceID, out groupsPtr, out numGroups) != (int)BS2ErrorCode.BS_SDK_SUCCESS)
            {
                API.BS2_ReleaseObject(groupsPtr);
                return ErrorMessage(-1, "BS2_GetAllAccessGroup error");
            }
            if(numGroups > 0)
            {
                IntPtr tempDoorsPtr = groupsPtr;
                // The buffer is a packed array, so the loop steps the pointer by the marshalled
                // struct size for each group.
                int structSize = Marshal.SizeOf(typeof(BS2AccessGroup));
                for (int i = 0; i < numGroups; ++i)
                {
                    var elem = (BS2AccessGroup)Marshal.PtrToStructure(tempDoorsPtr, typeof(BS2AccessGroup));
                    
                    if (sRetValue != "")
                        sRetValue += "(())";
                    // Names are fixed-size UTF-8 byte arrays padded with NULs. The padding is
                    // trimmed so only the text remains.
                    sRetValue += elem.id.ToString() + "[[]]" + Encoding.UTF8.GetString(elem.name).TrimEnd('\0');
                    
                    tempDoorsPtr = tempDoorsPtr + structSize;
                }
            }
            API.BS2_ReleaseObject(groupsPtr);


            return sRetValue;
        }
        /// <summary>
        /// The first parameter is not used. The result has the form "ip^^mask^^port^^productName".
        /// The device is disconnected only on the success path; the error returns leave the
        /// connection open.
        /// </summary>
        public string Device_GetIPInfo(uint i, uint deviceID)
        {
            BS2IpConfig ipConfig;
            string sRetValue = "";
            int idx = -1;
            sRetValue = Device_ConnectIfNecessary(deviceID, out idx);
            if (sRetValue != "")
                return "Device_GetIPInfo::" + sRetValue;
            try
            {
                var result = (BS2ErrorCode)API.BS2_GetIPConfig(sdkContext, deviceID, out ipConfig);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)result, "Can't get IP configuration for ID: " + deviceID.ToString());
                // The IP address is stored as NUL-terminated ASCII in at most 16 bytes. Copying
                // stops at the first zero, and a full 16 bytes with no zero is taken whole.
                for (int j = 0; j < 16; j++)
                {
                    if (ipConfig.ipAddress[j] == 0)
                        break;
                    sRetValue += ((char)ipConfig.ipAddress[j]).ToString();
                }
                sRetValue += "^^";
                for (int j = 0; j < 16; j++)
                {
                    if (ipConfig.subnetMask[j] == 0)
                        break;
                    sRetValue += ((char)ipConfig.subnetMask[j]).ToString();
                }
                sRetValue += "^^" + ipConfig.port.ToString();

                BS2SimpleDeviceInfo deviceInfo;
                // This result is not checked before deviceInfo.type is used. A failure in the
                // product name lookup ends in the catch below.
                result = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceID, out deviceInfo);
                sRetValue += "^^" + API.productNameDictionary[(BS2DeviceTypeEnum)deviceInfo.type];
            }
            catch (Exception e)
            {
                return ErrorMessage((int)deviceID, "Device_GetIPInfo Exception:" + e.Message);
            }
            Device_Disconnect(deviceID);
            return sRetValue;
        }
        /// <summary>
        /// Takes a slot index and returns "count|entry~~^~~entry". Each entry is "id^^name^^days".
        /// A daily schedule leaves the days field empty; a weekly one lists each day that has
        /// periods, for example "Mon (08:00-12:00, 13:00-17:00) Tue (08:00-12:00)".
        /// </summary>
        public string Device_GetAll_TimeSchedules(int idx)
        {
            CSP_BS2Schedule[] GetTS = new CSP_BS2Schedule[0];
            uint TSCount = 0;
            BS2ErrorCode result = BS2ErrorCode.BS_SDK_SUCCESS;

            result = API.CSP_BS2_GetAllAccessSchedule(sdkContext, m_DeviceID[idx], out GetTS, out TSCount);
            string sRetValue = "";
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error. Cannot read TimeSchedules." + m_DeviceID[idx].ToString());
            }
            if (TSCount > 0)
            {
                for (int i = 0; i < TSCount; i++)
                {
                    var current_ts = GetTS[i];
                    string tsentry = "";
                    tsentry = current_ts.id.ToString() + "^^" + Encoding.UTF8.GetString(current_ts.name).TrimEnd('\0');
                    string tsinfo = "";
                    if (Convert.ToBoolean(current_ts.isDaily) == false)
                    {
                        // j runs from 0 to 6, which GetDayAbb maps to Sun through Sat.
                        for (byte j = 0; j < 7; j++) //dia da semana
                        {
                            string dayinfo = "";
                            string temp = "";
                            for (byte k = 0; k < current_ts.scheduleUnion.weekly.schedule[j].numPeriods; k++) //cada periodo de tempo
                            {
                                // Period bounds are in minutes and are multiplied by 60 to get
                                // seconds. For example, 480 minutes becomes 28800 seconds, which
                                // formats as 08:00 when the timestamp conversion counts from
                                // midnight of the epoch day.
                                int startTime = 60 * current_ts.scheduleUnion.weekly.schedule[j].periods[k].startTime;
                                uint endTime = 60u * current_ts.scheduleUnion.weekly.schedule[j].periods[k].endTime;
                                temp = Util.ConvertFromUnixTimestamp((uint) startTime).ToString("HH:mm");
                                temp += "-" + Util.ConvertFromUnixTimestamp(endTime).ToString("HH:mm");
                                // temp is never empty at this point, so every period after the
                                // first in a day is preceded by ", ".
                                dayinfo += (dayinfo == "" ? "" : (temp == "" ? "" : ", ")) + temp;
                            }
                            if (dayinfo != "")
                            {
                                // A day with no periods is left out entirely instead of being
                                // shown empty.
                                tsinfo += (tsinfo == "" ? "" : " ") + GetDayAbb(j) + " (" + dayinfo + ")";
                            }
                        }
                    }
                    tsentry += "^^" + tsinfo;
                    sRetValue += (sRetValue == "" ? "" : "~~^~~") + tsentry;
                }
            }
            // The count is written even when it is zero, giving "0|".
            return TSCount.ToString() + "|" + sRetValue;
        }
        
   
        // query access groups from device 
        public string Device_GetAll_AccessGroups(int idx)
        {
            // Takes a slot index and returns "count|id^^name^^" entries joined by "~~^~~". The
            // third field is always empty.
            IntPtr usersPtr = IntPtr.Zero;
            uint numGroups = 0;
            BS2ErrorCode result = BS2ErrorCode.BS_SDK_SUCCESS;
            result = (BS2ErrorCode)API.BS2_GetAllAccessGroup(sdkContext, m_DeviceID[idx], out usersPtr, out numGroups);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error. Cannot read AccessGRoups.");
            }
            string sRetValue = "";
            if (numGroups > 0)
            {
                IntPtr tempGroupsPtr = usersPtr;
                int structSize = Marshal.SizeOf(typeof(BS2AccessGroup));
                for (int i = 0; i < numGroups; ++i)
                {
                    var elem = (BS2AccessGroup)Marshal.PtrToStructure(tempGroupsPtr, typeof(BS2AccessGroup));
                    string current = "";
                     current = elem.id.ToString() ?? "";
                     current += "^^" + Encoding.UTF8.GetString(elem.name).TrimEnd('\0');
                     string tss = "";

                     current += "^^" + tss;
                    sRetValue += (sRetValue == "" ? "" : "~~^~~") + current;
                    tempGroupsPtr = tempGroupsPtr + structSize;
                }
                // The release happens only inside the non-empty branch. An empty result returns
                // without calling BS2_ReleaseObject.
                API.BS2_ReleaseObject(usersPtr);
            }
            return numGroups.ToString() + "|" + sRetValue;
        }
        public string getScheduledLockUnlockZone(int idx)
        {
            IntPtr outZonesPtr = IntPtr.Zero;
            uint numZones = 0;
            // The SDK takes an array of device IDs in unmanaged memory, so this builds a
            // one-element native array holding this device's ID. It is freed right after the call.
            IntPtr devPtr = Marshal.AllocHGlobal(sizeof(uint));
            Marshal.WriteInt32(devPtr, (int) m_DeviceID[idx]);
            
            
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetScheduledLockUnlockZone(sdkContext, m_DeviceID[idx], devPtr, 1, out outZonesPtr, out numZones);
            Marshal.FreeHGlobal(devPtr);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int) m_DeviceID[idx], "BS2_GetScheduledLockUnlockZone: " + result.ToString());
            }
            // Only the first zone returned is reported, as "zoneID*name*unlockScheduleID". When
            // there are no zones, the method returns an empty string.
            if (numZones > 0)
            {
                var  sz = (BS2ScheduledLockUnlockZone)Marshal.PtrToStructure(outZonesPtr, typeof(BS2ScheduledLockUnlockZone));
                API.BS2_ReleaseObject(outZonesPtr);
                return sz.zoneID.ToString() + '*' + Encoding.UTF8.GetString(sz.name).TrimEnd('\0') + '*' + sz.unlockScheduleID.ToString();
            }
            return "";
        }
        /// <summary>
        /// Maps indices 0 to 6 to Sun through Sat, and 7 and 8 to the two holiday labels. Any other
        /// value returns "?".
        /// </summary>
        string GetDayAbb(int d)
        {
            switch (d)
            {
                case 0:
                    {
                        return "Sun";
                    }
                case 1:
                    {

                        return "Mon";
                    }
                case 2:
                    {
                        return "Tue";
                    }
                case 3:
                    {
                        return "Wed";
                    }
                case 4:
                    {
                        return "Thu";
                    }
                case 5:
                    {
                        return "Fri";
                    }
                case 6:
                    {
                        return "Sat";
                    }
                case 7:
                    {
                        return "Hol1";
                    }
                case 8:
                    {
                        return "Hol2";
                    }
                default:
                    break;
            }
            return "?";
        }

       
        /// <summary>
        /// Returns the slot index, not a boolean. The result is -1 both for an unregistered ID and
        /// for a registered slot marked HANDLE_INVALID.
        /// </summary>
        public int Device_IsConnected(uint deviceID)
        {
            int index = Device_GetIndex(deviceID);
            if (index >= 0 && m_DeviceHandle[index] != HANDLE_INVALID)
            {
                return index;
            }
            return -1;
        }
        /// <summary>
        /// On return, the out value holds the slot index when connected and -1 otherwise. The
        /// result is an empty string when the device was already connected or has just been
        /// connected; otherwise it is the error from Device_Connect or the lookup.
        /// </summary>
        string Device_ConnectIfNecessary(uint deviceID, out int connected)
        {
            int i = 0;
            connected = Device_IsConnected(deviceID);

            if (connected < 0)
            {
                logMe(Convert.ToUInt32(deviceID), "Device_ConnectIfNecessary: Device is not connected we are trying to connect!");
                string sRetValue = Device_Connect(deviceID);
                logMe(Convert.ToUInt32(deviceID), "Device_Connect result: " + sRetValue);
                if (sRetValue != "")
                    return sRetValue;
                connected = Device_GetIndex(deviceID);
                logMe(Convert.ToUInt32(deviceID), "Device_Connect connected: " + connected.ToString());
                if (connected == -1)
                    return ErrorMessage(i, "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");
            }
            return "";
        }

       

        /// <summary>
        /// Deletions run in a fixed order: doors, access levels and schedules when deleteTS is set,
        /// then groups, then users. The method returns at the first SDK failure and leaves earlier
        /// deletions in place. After the deletions it resets the authentication configuration and
        /// removes the duress card list.
        /// </summary>
        public string Device_Clear_Complete(uint deviceID, bool deleteTS, bool deleteAG, bool deleUsers)
        {
            BS2ErrorCode result = BS2ErrorCode.BS_SDK_SUCCESS;
            int idx = -1;
            string sRetValue = Device_ConnectIfNecessary(deviceID, out idx);
            if (sRetValue != "")
            {
                return "Device_Clear::" + sRetValue;
            }

            if (deleteTS)
            {
                result = (BS2ErrorCode)API.BS2_RemoveAllDoor(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    // The error text names the slot's handle marker, its device ID and the total
                    // device count, which locates the slot that failed.
                    return ErrorMessage((int)result, "BS2_RemoveAllDoor from device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                }

                result = (BS2ErrorCode)API.BS2_RemoveAllAccessLevel(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)result, "BS_DeleteAllAccessLevel from device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                }

                result = (BS2ErrorCode)API.BS2_RemoveAllAccessSchedule(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)result, "BS_DeleteAllTimeScheduleEx from device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                }
            }

            if (deleteAG)
            {
                result = (BS2ErrorCode)API.BS2_RemoveAllAccessGroup(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)result, "BS_DeleteAllAccessGroupEx from device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                }
            }
            if (deleUsers)
            {
                result = (BS2ErrorCode) API.BS2_RemoveAllUser(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)result, "BS_DeleteAllUser from device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                }
            }
            BS2SimpleDeviceInfo simpleDeviceInfo;
            result = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceID, out simpleDeviceInfo);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "BS2_GetDeviceInfo from device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");
            }
            // The reset routine is chosen by the admin capacity the device reports. A capacity of
            // 1000 uses ResetAuthConfig1000 and 10 uses ResetAuthConfig. Any other value skips the
            // reset, and sRetValue stays empty from the connect step.
            int numOfAdminSupported = GetNrOfAdminsSupported(deviceID, simpleDeviceInfo);
            if (numOfAdminSupported == 1000)
            {
                sRetValue = ResetAuthConfig1000(deviceID);
            } else if (numOfAdminSupported == 10)
            {
                sRetValue = ResetAuthConfig(deviceID);
            }

            if (sRetValue != "")
                return ErrorMessage(0, sRetValue + " Device '" + m_DeviceHandle[idx].ToString() + "," + m_DeviceID[idx].ToString() + "," + m_NumOfDevice.ToString() + "'!");

            // Any exception from this call is swallowed and its result is never checked, so the
            // method still returns an empty string.
            try
            {
                result = (BS2ErrorCode) API.BS2_RemoveAllDuressCardList(sdkContext, deviceID);
            } catch (Exception)
            {
                // Do nothing, device might not support CSN CARDS
            }
            
            return "";
        }
        
     
        /// <summary>
        /// Blocks in BS2_ScanCard until a card is presented or the SDK returns. A scan failure
        /// disconnects the device before the error is returned. Smart cards and CSN cards are
        /// decoded into different result formats.
        /// </summary>
        public string Device_ReadCard(uint deviceID)
        {
            int index;
            var sRet = Device_ConnectIfNecessary(deviceID, out index);
            if (sRet != "")
                return "Device_ReadCard::" + sRet;
            BS2Card cardObj;
            API.OnReadyToScan readyDel = null;
            readyDel = new API.OnReadyToScan(ReadyToScanForCard);
            BS2ErrorCode rsc = (BS2ErrorCode)API.BS2_ScanCard(sdkContext, deviceID, out cardObj, readyDel);
            readyDel = null;
            if (rsc != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                Device_Disconnect(deviceID);
                return ErrorMessage((int)rsc, "Cannot read the card");
            }
            if (Convert.ToBoolean(cardObj.isSmartCard))
            {
                var cardData = Util.ConvertTo<BS2SmartCardData>(cardObj.cardUnion);
                ushort computedHeaderCRC, computedCardCRC;
                // Both CRCs stored in the smart card header must match freshly computed ones. Any
                // mismatch is returned as an error before the payload is trusted.
                rsc = computeCRC(cardData, out computedHeaderCRC, out computedCardCRC);
                if (rsc != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)rsc, "Can't compute CRC16 (" + rsc.ToString() + ")");
                if (cardData.header.hdrCRC != computedHeaderCRC)
                    return ErrorMessage((int)rsc, "Get a header crc mismatch (expected[" + cardData.header.hdrCRC.ToString() + "] computed[" + computedHeaderCRC.ToString() + "])");
                if (cardData.header.cardCRC != computedCardCRC)
                    return ErrorMessage((int)rsc, "Get a card crc mismatch (expected[" + cardData.header.cardCRC.ToString() + "] computed[" + computedCardCRC.ToString() + "])");

                // Takes the last 8 bytes of cardID in reverse, so r[0] is the final byte. ToUInt64
                // on a little-endian machine makes r[0] least significant. For example, a tail of
                // 00 00 00 00 00 00 01 02 gives 0x0102, which is 258. The reverse on big-endian
                // machines keeps that value.
                byte[] r = new byte[8];
                for (int i = 0; i < 8; i++)
                    r[i] = cardData.cardID[BS2Environment.BS2_CARD_DATA_SIZE - i - 1];
                if (!BitConverter.IsLittleEndian)
                    Array.Reverse(r);
                UInt64 cardId = BitConverter.ToUInt64(r, 0);
                var cardType = cardData.header.cardType;
                string accessGroups = "";
                // Access group IDs are read only for card type 3. Up to 16 are read, stopping at
                // the first zero.
                if (cardType == 3)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        if (cardData.accessOnData.accessGroupID[i] == 0)
                            break;
                        if (accessGroups != "") accessGroups += ", ";
                        accessGroups += cardData.accessOnData.accessGroupID[i].ToString();
                    }
                }
                // The result has the form "cardId|templateCount|start - end|groups|duressFlags",
                // with both times formatted as "yyyy-MM-dd HH:mm:ss".
                return cardId.ToString() + "|" + cardData.header.numOfTemplate.ToString() + "|" +
                    Util.ConvertFromUnixTimestamp( cardData.accessOnData.startTime).ToString("yyyy-MM-dd HH:mm:ss") + " - " +
                    Util.ConvertFromUnixTimestamp(cardData.accessOnData.endTime).ToString("yyyy-MM-dd HH:mm:ss") + "|" +
                    accessGroups + "|" + ((BS2FingerprintFlagEnum)cardData.header.duressMask).ToString();


            }
            else
            {
                // tosend is lowercase hex. Byte pairs are walked from the end: the last four bytes
                // go to reversed in reverse byte order, and the earlier bytes are prepended to cs
                // in their original order, skipping "00" pairs anywhere. For example,
                // "...0000abcd12345678" gives "78563412|ABCD".
                string tosend = ByteArrayToString(Util.ConvertTo<BS2CSNCard>(cardObj.cardUnion).data);
                string reversed = "";
                string cs = "";
                int i = 0;
                for (int pos = tosend.Length; pos > 0; pos = pos - 2)
                {
                    if (i > 3)
                    {
                        if (tosend[pos-2] != '0' || tosend[pos-1] != '0')
                            cs = tosend[pos - 2].ToString() + tosend[pos - 1].ToString() + cs;
                    }
                    else
                        reversed = reversed + tosend[pos - 2].ToString() + tosend[pos - 1].ToString();
                    i++;
                }

                // When every earlier byte is zero, the second field becomes "0" instead of being
                // left empty.
                if (cs == "")
                    cs = "0";
                reversed = reversed.ToUpper();
                cs = cs.ToUpper();

                return reversed + "|" + cs;
            }

        }
     
     
        /// <summary>
        /// This is passed to the SDK as the ready-to-scan callback and does nothing.
        /// </summary>
        void ReadyToScanForCard(uint deviceID, uint sequence)
        {
          
        }
        /// <summary>
        /// Captures two fingerprint templates into slots 0 and 1 of one BS2Fingerprint, allowing up
        /// to 40 seconds each. It then asks the device to verify that both captures match, and
        /// returns the template data as lowercase hex.
        /// </summary>
        public string Device_ReadFinger(uint deviceID)
        {
            BS2ErrorCode r;
            int index;
            var sRet = Device_ConnectIfNecessary(deviceID, out index);
            if (sRet != "")
                return "Device_ReadFinger::" + sRet;

            const uint TimeoutSecond = 40;
            const uint NumOfCapture = 2;

            BS2Fingerprint prints = Util.AllocateStructure<BS2Fingerprint>();

            var readyDel = new API.OnReadyToScan(ReadyToScanForFinger);

            for (uint i = 0; i < NumOfCapture; ++i)
            {
                uint temp;
                r = (BS2ErrorCode)API.BS2_ScanFingerprintEx(sdkContext, deviceID, ref prints, i,
                    TimeoutSecond, 0, out temp, readyDel);
                readyDel = null;
                if (r != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    // Low-quality capture and low-quality extraction get a retry message. Every
                    // other failure gets a generic one.
                    if (r == BS2ErrorCode.BS_SDK_ERROR_EXTRACTION_LOW_QUALITY || r == BS2ErrorCode.BS_SDK_ERROR_CAPTURE_LOW_QUALITY)
                        return ErrorMessage((int)r, "Bad fingerprint quality. Try again");
                    else
                        return ErrorMessage((int)r, "Got error on scan fingerprints!");
                }
            }
            r = (BS2ErrorCode) API.BS2_VerifyFingerprint(sdkContext, deviceID, ref prints);
            if (r != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                if (r == BS2ErrorCode.BS_SDK_ERROR_NOT_SAME_FINGERPRINT)
                    return ErrorMessage((int)r, "The fingerprint does not match. Try again");
                else
                    return ErrorMessage((int)r, "Got error on verifying fingerprints!");
            }
            return ByteArrayToString(prints.data);
        }
        void ReadyToScanForFinger(uint deviceID, uint sequence)
        {
            
        }
        /// <summary>
        /// Chooses the face scan path from the device's capability mask. When bit 0x40000 is set,
        /// it delegates to Device_ReadFaceEx; otherwise it scans with the device's configured
        /// enroll threshold.
        /// </summary>
        public string Device_ReadFace(uint deviceID)
        {

            logMe(deviceID,"Start ReadFace");
            BS2ErrorCode r;
            int index;
            var sRet = Device_ConnectIfNecessary(deviceID, out index);
            if (sRet != "")
                return "Device_ReadFace::" + sRet;
            //verificar tipo device
            logMe(deviceID, "Trying to get device information.");
            BS2SimpleDeviceInfo deviceInfo;
            BS2SimpleDeviceInfoEx deviceInfoEx;
            r = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, deviceID, out deviceInfo, out deviceInfoEx);
            if (r != BS2ErrorCode.BS_SDK_SUCCESS)
                return ErrorMessage((int)r, "Can not  get device information.");
            bool supportFaceEx = (deviceInfoEx.supported & 0x40000u) == 0x40000u;

            logMe(deviceID, "Trying to read face!");
            if (supportFaceEx)
                return Device_ReadFaceEx(deviceID);
            else
            {
                byte enrollTreshold;
                BS2FaceConfig config;
                r = (BS2ErrorCode)API.BS2_GetFaceConfig(sdkContext, deviceID, out config);
                if (r != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)r, "Can not read face config.");
                enrollTreshold = config.enrollThreshold;
                var readyDel = new API.OnReadyToScan(ReadyToScanForFace);
                int size = Marshal.SizeOf(typeof(BS2Face));
                BS2Face[] faces = Util.AllocateStructureArray<BS2Face>(1);
                r = (BS2ErrorCode)API.BS2_ScanFace(sdkContext, deviceID, faces, enrollTreshold, readyDel);
                if (r != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)r, "Can not scan face.");
                faces[0].faceIndex = 1;
                readyDel = null;
                logMe(deviceID, "faceTemplate: " + ByteArrayToString(faces[0].templateData) + "|||" + faces[0].numOfTemplate.ToString() + "|||" + faces[0].imageLen.ToString());
                // The JSON is built by hand. No escaping is needed because every value is hex or
                // decimal digits; templateHeader is always empty and type is always "2".
                return "{\"faceTemplate\":\"" + ByteArrayToString(faces[0].templateData) + "\",\"imageData\":\"" + ByteArrayToString(faces[0].imageData) + "\",\"templateHeader\":\"" + "" + "\",\"type\":\"" + "2" + "\",\"metainfo\":\"" + "numOfTemplate:" + faces[0].numOfTemplate.ToString() + ",imageLen:" + faces[0].imageLen.ToString() + "\"}";
            }

        }
        /// <summary>
        /// Does not connect by itself, so it relies on a caller such as Device_ReadFace having
        /// connected already. faceTemplate is the hex of the first two extended templates joined
        /// with no separator.
        /// </summary>
        public string Device_ReadFaceEx(uint deviceID)
        {
            var size = Marshal.SizeOf(typeof(BS2FaceExWarped));
            BS2ErrorCode r;
            BS2FaceExWarped[] faces = Util.AllocateStructureArray<BS2FaceExWarped>(1);
            var readyDel = new API.OnReadyToScan(ReadyToScanForFace);
            r = (BS2ErrorCode)API.BS2_ScanFaceEx(sdkContext, deviceID, faces, 4, readyDel);
            if (BS2ErrorCode.BS_SDK_SUCCESS != r)
                return ErrorMessage((int)r, "Can not scan face Ex.");
            faces[0].faceIndex = 1;
            readyDel = null;
            return "{\"faceTemplate\":\"" + ByteArrayToString(faces[0].templateEx[0].data) + ByteArrayToString(faces[0].templateEx[1].data) + "\",\"imageData\":\"" + ByteArrayToString(faces[0].imageData) + "\",\"templateHeader\":\"" + "" + "\",\"type\":\"" + "2" + "\",\"metainfo\":\"" + "numOfTemplate:" + faces[0].numOfTemplate.ToString() + ",imageLen:" + faces[0].imageLen.ToString() + "\"}";
        }
       
        void ReadyToScanForFace(uint deviceID, uint sequence)
        {
            
        }
       
        /// <summary>
        /// Writes two lowercase hex digits per byte. For example, {0x0A, 0xFF} gives "0aff", and an
        /// empty array gives "".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
        // Get device time from device and return it to application.
        public string Device_ReadTime(uint deviceID)
        {
            int index;
            string sRet;
            // When the device is listed in m_slave_master, the connection is made to its mapped
            // device. The time is still queried with the original deviceID.
            if (m_slave_master.Contains(deviceID))
            {
                sRet = Device_ConnectIfNecessary((uint)m_slave_master[deviceID], out index);
            } else
            {
                sRet = Device_ConnectIfNecessary(deviceID, out index);
            }
            if (sRet != "")
                return "Device_ReadTime::" + sRet;
            uint sdkTime = 0;
            BS2ErrorCode r = (BS2ErrorCode)API.BS2_GetDeviceTime(sdkContext, deviceID, out sdkTime);
            if (r != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)r, "Cannot read the time from " + deviceID.ToString());
            }
            // Uses the same "dd-MM-yyyy HH:mm:ss" format that Device_WriteTime parses, so the
            // output can be fed back in.
            return Util.ConvertFromUnixTimestamp(sdkTime).ToString("dd-MM-yyyy HH:mm:ss"); 
        }
        
        public string Device_WriteTime(uint deviceID, string theTime)
        {
            
            int index;
            var sRet = Device_ConnectIfNecessary(deviceID, out index);
            if (sRet != "")
                return "Device_WriteTime::" + sRet;
            // If theTime does not parse, the empty catch leaves DateTime.Now in place, and the
            // device is set to the local current time without any error.
            var writeTime = DateTime.Now;
            try {
                System.IFormatProvider provider = System.Globalization.CultureInfo.InvariantCulture;
                writeTime = DateTime.ParseExact(theTime, "dd-MM-yyyy HH:mm:ss", provider);
            }
            catch
            { }
            // Counts whole seconds since 1970-01-01 from the raw clock value, with no time-zone
            // conversion. For example, "01-01-1970 00:01:40" becomes 100.
            uint t = Convert.ToUInt32( (int) ((writeTime.Ticks - new System.DateTime(1970, 1, 1).Ticks) / 10000000));
            BS2ErrorCode rsc = (BS2ErrorCode)API.BS2_SetDeviceTime(sdkContext, deviceID, t);
            if (rsc != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)rsc, "Cannot write the time");
            }
            return "";
                        
        }
               
        /// <summary>
        /// Connects to deviceID and sends the door command for the slave device when slaveDeviceID
        /// is non-zero, or for deviceID itself when it is 0. A true value of on unlocks and false
        /// locks; both failures report "Cannot open door".
        /// </summary>
        public string Device_OpenDoor(uint deviceID, uint slaveDeviceID, Boolean on)
        {
            int index;
            var sRet = Device_ConnectIfNecessary(deviceID, out index);
            if (sRet != "")
                return "Device_OpenDoor::" + sRet;
            // The target ID goes in a 4-byte unmanaged buffer, which is freed right after the SDK
            // call on both the lock and unlock paths.
            IntPtr dev32 = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(dev32, Convert.ToInt32((slaveDeviceID == 0 ? deviceID : slaveDeviceID)));
            BS2ErrorCode rsc = BS2ErrorCode.BS_SDK_SUCCESS;
           
            if (on)
                rsc = (BS2ErrorCode)API.BS2_UnlockDoor(sdkContext, deviceID, 1, dev32, 1);
            else
                rsc = (BS2ErrorCode)API.BS2_LockDoor(sdkContext, deviceID, 1, dev32, 1);
            Marshal.FreeHGlobal(dev32);
            if (rsc != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)rsc, "Cannot open door");
            }
            return "";

        }
        /// <summary>
        /// Connects if needed and then locks the whole device through BS2_LockDevice. It returns an
        /// empty string on success.
        /// </summary>
        public string Device_Disable(uint deviceID)
        {

            int index;
            var sRet = Device_ConnectIfNecessary(deviceID, out index);
            if (sRet != "")
                return "Device_Disable::" + sRet;
            
            BS2ErrorCode rsc = (BS2ErrorCode)API.BS2_LockDevice(sdkContext, deviceID);
            if (rsc != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)rsc, "Cannot disable device");
            }
            return "";

        }
       
    }

}
