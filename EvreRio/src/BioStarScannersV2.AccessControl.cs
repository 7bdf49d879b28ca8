/*
 * Writes doors, weekly time schedules, scheduled lock/unlock zones, access levels and access
 * groups to a device through the SDK, and removes queued users from it. A call usually enters at
 * Device_Add_AG_TS or Device_Add_AG_TS_WithIOSerial, which goes to Device_Add_TS, then
 * Device_Add_AL, which in turn calls Device_Add_Door and SetAccessSchedule; the caller then builds
 * the access group itself. Each step returns a string: a positive numeric ID on success or an
 * ErrorMessage text otherwise, and callers tell them apart with Int32.TryParse, treating 0 as
 * failure. The per-device schedule and group caches (GetTSList, GetAGList, AddTSInList,
 * AddAGInList) map external IDs to device indexes so repeated calls reuse what already exists.
 * User_Clear only queues user IDs in usersToClearByDeviceId, and Users_Clear later removes them
 * all in one SDK call and empties the queue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace EvreRio
{
    public sealed partial class BioStarScannersV2
    {
        /// <summary>
        /// Makes sure the device has a door whose ID is the slave device ID when one is given, or
        /// the master device ID otherwise. It reads that door first, and if it exists it returns
        /// the ID without writing anything, so repeated calls are harmless. Otherwise it builds a
        /// door with getDoorObject and writes it with retries. For example, deviceID 100 with
        /// deviceIDSlave 200 reads and writes door 200 on device 100 and returns "200". On failure
        /// it returns an error message, which callers detect because it does not parse to a
        /// non-zero number.
        /// </summary>
        public string Device_Add_Door(
            uint deviceID
            ,uint deviceIDSlave
            ,uint io_serial_number
            ,uint relayActive
            ,string exitButton
            ,string exitButtonSwitch
            ,uint autoLockTimeout)
        {
            // The index is needed only to build the error messages below; -1 means the device is
            // not known here.
            int idxDevice = Device_GetIndex(deviceID);
            if (idxDevice == -1)
                return ErrorMessage(Convert.ToInt64(deviceID), "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");


            IntPtr doorPtr = IntPtr.Zero;
            UInt32 numDoors = 0;
            // A four-byte buffer holds the single door ID for BS2_GetDoor, and a second copy of
            // the pointer is kept for freeing it.
            IntPtr doorIDPtr = Marshal.AllocHGlobal(4);
            IntPtr doorIDPtrToBeFreed = doorIDPtr;

            // Convert.ToInt32 on a uint throws OverflowException for values above Int32.MaxValue,
            // so the door ID must fit a signed 32-bit integer.
            Marshal.WriteInt32(doorIDPtr
                , Convert.ToInt32(deviceIDSlave) != 0 ? Convert.ToInt32(deviceIDSlave) : Convert.ToInt32(deviceID)
                );
            int gcRetries = 0;
            BS2ErrorCode result = 0;
            // Runs at most SDKRetriesMax attempts and sleeps SDKRetriesTimeout only after a failed
            // one; the logged count starts at 0.
            while (gcRetries++ < SDKRetriesMax)
            {
                result = (BS2ErrorCode)API.BS2_GetDoor(sdkContext, Convert.ToUInt32(deviceID), doorIDPtr, 1, out doorPtr, out numDoors);
                logMe(deviceID, (gcRetries - 1).ToString() + "x BS2_GetDoor = " + result.ToString());
                if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                    break;
                Sleep2(SDKRetriesTimeout);
            }

            // Both buffers are released before the result is checked, so the error path and the
            // success path need no further cleanup; only numDoors is used from here on.
            Marshal.FreeHGlobal(doorIDPtrToBeFreed);
            API.BS2_ReleaseObject(doorPtr);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return ErrorMessage((int)result, "Can't get door from device '" + 
                    m_DeviceHandle[idxDevice].ToString() + "," + m_DeviceID[idxDevice].ToString() + "," + m_NumOfDevice.ToString() + "'!");

            // A non-zero count means the door already exists, so the same ID string is returned
            // that a fresh write would give.
            if (numDoors > 0)
                return deviceIDSlave != 0 ? deviceIDSlave.ToString() : deviceID.ToString();

            // Although the list holds one door, the marshalling below works for any count because
            // each struct is written at the next SizeOf offset.
            List<BS2Door> DoorList4Device = new List<BS2Door>();
            BS2Door door = this.getDoorObject(deviceID, deviceIDSlave, io_serial_number, relayActive, exitButton, exitButtonSwitch, autoLockTimeout);
            DoorList4Device.Add(door);


            // The structs are copied into one unmanaged block so the SDK receives a packed array;
            // fDeleteOld is false because the memory is freshly allocated.
            int SizeOfBS2Door = Marshal.SizeOf(typeof(BS2Door));
            IntPtr doorsFuturePtr = Marshal.AllocHGlobal(SizeOfBS2Door * DoorList4Device.Count);
            IntPtr doorsFuturePtr2 = doorsFuturePtr;

            foreach (BS2Door lvl in DoorList4Device)
            {
                Marshal.StructureToPtr(lvl, doorsFuturePtr2, false);
                doorsFuturePtr2 = new IntPtr(doorsFuturePtr2.ToInt64() + SizeOfBS2Door);
            }

            result = 0;
            gcRetries = 0;
            while (gcRetries++ < SDKRetriesMax)
            {
                result = (BS2ErrorCode)API.BS2_SetDoor(sdkContext, Convert.ToUInt32(deviceID), doorsFuturePtr, (UInt32)DoorList4Device.Count);
                logMe(deviceID, (gcRetries - 1).ToString() + "x BS2_SetDoor = " + result.ToString());
                if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                    break;
                Sleep2(SDKRetriesTimeout);
            }

            // The buffer is freed on this error path and again on the success path below, so each
            // path releases it once.
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                Marshal.FreeHGlobal(doorsFuturePtr);
                return ErrorMessage((int)result, "Can't add door level to device '" + 
                    m_DeviceHandle[idxDevice].ToString() + "," + m_DeviceID[idxDevice].ToString() + "," + m_NumOfDevice.ToString() + "'!");
            }

            Marshal.FreeHGlobal(doorsFuturePtr);
            // Uses the same slave-or-master choice as the early return above and as the door ID
            // written to the device.
            return deviceIDSlave == 0 ? deviceID.ToString() : deviceIDSlave.ToString();
        }

        /// <summary>
        /// Builds a single weekly schedule and writes it to the device. tsDetails lists days
        /// separated by '|', each as "day^periods", with periods separated by weekdaySpace and each
        /// written "HH:MM-HH:MM". For example, "1^08:00-12:00~13:00-17:00" with '~' gives day 1 two
        /// periods, 480–720 and 780–1020 minutes. It returns "" on success and an error message
        /// otherwise; any parsing or indexing exception is caught and reported with code 666.
        /// </summary>
        private string SetAccessSchedule(uint deviceID, uint id, string tsName, string tsDetails, Char weekdaySpace)
        {
            try
            {
                List<CSP_BS2Schedule> TimeScheduleList = new List<CSP_BS2Schedule>();
                CSP_BS2Schedule ts = Util.AllocateStructure<CSP_BS2Schedule>(); ;
                ts.id = id;
                // Copies at most BS2_MAX_NAME_LEN-1 characters into a zero-filled array, so at
                // least the final character stays '\0' and the encoded name is NUL-padded.
                Char[] chtsName = new Char[BS2Environment.BS2_MAX_NAME_LEN];
                for (int x = 0; x < tsName.Length; x++)
                {
                    if (x < (BS2Environment.BS2_MAX_NAME_LEN - 1))
                        chtsName[x] = tsName[x];
                }
                byte[] bname = Encoding.UTF8.GetBytes(chtsName);
                System.Array.Clear(ts.name, 0, BS2Environment.BS2_MAX_NAME_LEN);
                System.Array.Copy(bname, ts.name, bname.Length);
                // isDaily 0 makes the device read the weekly branch of the union, and no holiday
                // schedules are attached.
                ts.numHolidaySchedules = 0;
                ts.isDaily = 0;

                // Clears all seven days first, so any day missing from tsDetails ends up with no
                // periods.
                for (Byte x = 0; x < 7; x++)
                    ts.scheduleUnion.weekly.schedule[x].numPeriods = 0;

                foreach (string scheduleWeekly in tsDetails.Split('|'))
                {
                    String[] tokenScheduleDay = scheduleWeekly.Split('^');
                    // The day number indexes schedule[] directly, so it must be 0–6; any other
                    // value throws and is reported by the catch.
                    Int32 timeScheduleWeekDay = Convert.ToInt32(tokenScheduleDay[0]);
                    String[] periods = tokenScheduleDay[1].Split(weekdaySpace);
                    Int32 numPeriods = 0;
                    foreach (string detail in periods)
                    {
                        String[] timeFromTo = detail.Split('-');
                        String[] timeIni = timeFromTo[0].Split(':');
                        String[] timeEnd = timeFromTo[1].Split(':');
                        // Times are stored as minutes since midnight, for example "08:30" becomes
                        // 60*8+30 = 510.
                        ts.scheduleUnion.weekly.schedule[Convert.ToInt32(timeScheduleWeekDay)].periods[numPeriods].startTime = (UInt16)(((60 * Convert.ToUInt16(timeIni[0])) + Convert.ToUInt16(timeIni[1])));
                        ts.scheduleUnion.weekly.schedule[Convert.ToInt32(timeScheduleWeekDay)].periods[numPeriods].endTime = (UInt16)(((60 * Convert.ToUInt16(timeEnd[0])) + Convert.ToUInt16(timeEnd[1])));
                        numPeriods++;
                    }
                    // If the same day appears twice, its periods are rewritten from index 0 and
                    // the count is set to the later entry's number of periods.
                    ts.scheduleUnion.weekly.schedule[Convert.ToInt32(timeScheduleWeekDay)].numPeriods = (byte)numPeriods;
                }

                TimeScheduleList.Add(ts);

                int gcRetries = 0;
                BS2ErrorCode result = 0;
                while (gcRetries++ < SDKRetriesMax)
                {
                    // This SDK variant takes the managed array directly, so no unmanaged buffer
                    // has to be built or freed here.
                    result = API.CSP_BS2_SetAccessSchedule(sdkContext, deviceID, TimeScheduleList.ToArray(), (UInt32)TimeScheduleList.Count);
                    logMe(deviceID, (gcRetries - 1).ToString() + "x API.CSP_BS2_SetAccessSchedule: " + result.ToString());
                    if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                        break;
                    Sleep2(SDKRetriesTimeout);
                }

                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)result, "Can't add timeschedule " + tsName + " to device '" + 
                        deviceID.ToString());
                // An empty string means success; both callers compare the result with "".
                return "";
            }
            catch (Exception e)
            {
                return ErrorMessage(666, e.Message);
            }
        }

        /// <summary>
        /// Makes sure the door exists, brings the door's scheduled lock/unlock zone in line with
        /// scheduledLockUnlockZone, and then creates or updates access level idxTS*1000+g_id so
        /// that it holds the door with schedule idxTS. For example, idxTS 3 and g_id 12 give level
        /// 3012. On success it returns idxTS rather than the level ID, and it returns an error
        /// message on any failure.
        /// </summary>
        public string Device_Add_AL(
            UInt32 deviceID
            ,UInt32 deviceIDSlave
            ,int idxTS
            ,int g_id
            ,string alName
            ,uint io_serial_number
            ,uint relayActive
            ,string exitButton
            ,string exitButtonSwitch
            ,uint autoLockTimeout
            ,string scheduledLockUnlockZone)
        {
            BS2ErrorCode result;
            int idxDevice = Device_GetIndex(deviceID);
            if (idxDevice == -1)
                return ErrorMessage(Convert.ToInt64(deviceID), "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");

            List<BS2AccessLevel> AccessLevelList4Device = new List<BS2AccessLevel>();
            // The structure is prepared here but filled and sent only when the device has no
            // access level with the computed ID.
            BS2AccessLevel level = Util.AllocateStructure<BS2AccessLevel>();
            string asset = this.Device_Add_Door(
                deviceID
                ,deviceIDSlave
                ,io_serial_number
                ,relayActive
                ,exitButton
                ,exitButtonSwitch
                ,autoLockTimeout);
            int doorID = 0;
            // Device_Add_Door returns either a numeric door ID or error text; text parses to 0 and
            // is passed straight back to the caller.
            Int32.TryParse(asset, out doorID);
            if(doorID == 0)
                return asset;

            logMe(deviceID, "--- SCHEDULED LOCK/UNLOCK ZONE START");
            logMe(deviceID,scheduledLockUnlockZone);
            string[] parts;
            string ts_name = "";
            UInt32 timeScheduleId = 0;
            IntPtr zonesPtr = IntPtr.Zero;
            UInt32 numZone = 0;

            // The zone is looked up under the same ID as the door.
            IntPtr zoneIDPtr = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(zoneIDPtr, doorID);
            result = (BS2ErrorCode)API.BS2_GetScheduledLockUnlockZone(sdkContext, deviceID, zoneIDPtr, 1, out zonesPtr, out numZone);
            Marshal.FreeHGlobal(zoneIDPtr);
            // The SDK output pointer is released even when the call fails.
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                API.BS2_ReleaseObject(zonesPtr);
                return ErrorMessage((int)deviceID,"BS2_GetScheduledLockUnlockZone: " + result.ToString());
            }

            // The zone string has the form "id*name*details", with details in SetAccessSchedule
            // format and '~' between periods. For example, "5*Office*1^08:00-18:00" writes
            // schedule 10005 named "Office" with day 1 from 480 to 1080. The schedule is written
            // every time the string is non-empty, before the code decides whether the zone
            // changes.
            if (scheduledLockUnlockZone != "")
            {
                parts = scheduledLockUnlockZone.Split('*');
                ts_name = parts[1];
                timeScheduleId = Convert.ToUInt32(parts[0]) + 10000;
                string result2 = SetAccessSchedule(deviceID, timeScheduleId, ts_name, parts[2],'~');
                if(result2 != "")
                {
                    API.BS2_ReleaseObject(zonesPtr);
                    return result2;
                }
            }

            // No zone and an empty string: nothing happens. No zone and a string: a zone is
            // created. A zone and an empty string: the zone is deleted. A zone and a string: the
            // zone is deleted and re-created only when its zone ID differs from the door ID or its
            // name differs from ts_name.
            Boolean needsNewZone = false;
            Boolean needsToDeleteZone = false;
            if (numZone == 0)
            {
                if(scheduledLockUnlockZone == "") 
                    logMe(deviceID, "numZone == 0 && scheduledLockUnlockZone == ''");
                else
                {
                    logMe(deviceID, "numZone == 0 && scheduledLockUnlockZone != ''");
                    needsNewZone = true;
                }
            }
            else
            {
                if (scheduledLockUnlockZone == "")
                {
                    logMe(deviceID, "numZone == 1 && scheduledLockUnlockZone == ''");
                    needsToDeleteZone = true;
                }
                else
                {
                    // Only the first returned zone is read, matching the single zone ID that was
                    // requested.
                    BS2ScheduledLockUnlockZone zoneInDevice = (BS2ScheduledLockUnlockZone)Marshal.PtrToStructure(zonesPtr, typeof(BS2ScheduledLockUnlockZone));
                    
                    if (zoneInDevice.zoneID != Convert.ToUInt32(doorID))
                    {
                        logMe(deviceID, "zoneInDevice.zoneID != (UInt32)idDoor");
                        needsToDeleteZone = true;
                        needsNewZone = true;
                    }

                    // The stored name is a fixed-size byte array, so its trailing NUL bytes are
                    // trimmed before the comparison.
                    if (ts_name != Encoding.UTF8.GetString(zoneInDevice.name).TrimEnd('\0'))
                    {
                        logMe(deviceID, "tsName != Encoding.UTF8.GetString(zoneInDevice.name).TrimEnd('\0')");
                        needsToDeleteZone = true;
                        needsNewZone = true;
                    }
                }
            }

            // The old unlock schedule is removed only when its ID differs from timeScheduleId;
            // otherwise the schedule just written above would be deleted.
            if (needsToDeleteZone)
            {
                logMe(deviceID, "needsToDeleteZone");
                if (numZone > 0)
                {
                    BS2ScheduledLockUnlockZone zoneToDelete = (BS2ScheduledLockUnlockZone)Marshal.PtrToStructure(zonesPtr, typeof(BS2ScheduledLockUnlockZone));
                    if (zoneToDelete.unlockScheduleID != timeScheduleId)
                    {
                        List<UInt32> scheduleIdsToRemove = new List<UInt32>();
                        scheduleIdsToRemove.Add(zoneToDelete.unlockScheduleID);
                        result = API.CSP_BS2_RemoveAccessSchedule(sdkContext, deviceID, scheduleIdsToRemove.ToArray(), 1);
                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            API.BS2_ReleaseObject(zonesPtr);
                            return ErrorMessage((int)deviceID, "CSP_BS2_RemoveAccessSchedule: " + result.ToString());
                        }
                        logMe(deviceID, "CSP_BS2_RemoveAccessSchedule OK");
                    }
                }
                // This removes every scheduled lock/unlock zone on the device, not only the zone
                // for this door.
                result = (BS2ErrorCode)API.BS2_RemoveAllScheduledLockUnlockZone(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    API.BS2_ReleaseObject(zonesPtr);
                    return ErrorMessage((int)deviceID, "BS2_RemoveAllScheduledLockUnlockZone: " + result.ToString());
                }
                logMe(deviceID, "BS2_RemoveAllScheduledLockUnlockZone OK");
            }
            // The zone read buffer is released here on every path that reaches this point.
            API.BS2_ReleaseObject(zonesPtr);

            // The new zone uses the door ID both as its own ID and as its single door. It unlocks
            // on timeScheduleId, uses lock schedule 0, and has no groups and no alarms.
            if (needsNewZone)
            {
                logMe(deviceID, "needsNewZone");
                List<BS2ScheduledLockUnlockZone> lockunlockzonesPtr = new List<BS2ScheduledLockUnlockZone>();
                BS2ScheduledLockUnlockZone lockunlockzone = Util.AllocateStructure<BS2ScheduledLockUnlockZone>();

                lockunlockzone.zoneID = Convert.ToUInt32(doorID);

                // The name is copied into a zeroed buffer, so the trailing bytes are NUL, which
                // the TrimEnd comparison above depends on when the zone is read on a later call.
                byte[] bname = Encoding.UTF8.GetBytes(ts_name);
                System.Array.Clear(lockunlockzone.name, 0, BS2Environment.BS2_MAX_NAME_LEN);
                System.Array.Copy(bname, lockunlockzone.name, bname.Length);


                lockunlockzone.lockScheduleID = Convert.ToUInt32(0);
                lockunlockzone.unlockScheduleID = timeScheduleId;
                lockunlockzone.numDoors = 1;
                lockunlockzone.doorIDs[0] = Convert.ToUInt32(doorID);
                lockunlockzone.disabled = 0;
                lockunlockzone.alarmed = 0;
                lockunlockzone.bidirectionalLock = 0;
                lockunlockzone.numBypassGroups = 0;
                lockunlockzone.numUnlockGroups = 0;

                // Clears the first five alarm entries of the zone.
                for (int i = 0; i < 5; i++)
                {
                    lockunlockzone.alarm[i].deviceID = 0;
                    lockunlockzone.alarm[i].type = 0;
                    lockunlockzone.alarm[i].stopFlag = 0;
                    lockunlockzone.alarm[i].delay = 0;
                }
                lockunlockzonesPtr.Add(lockunlockzone);

                int SizeOfBS2ScheduledLockUnlockZone = Marshal.SizeOf(typeof(BS2ScheduledLockUnlockZone));
                IntPtr lockUnlockZonePtr = Marshal.AllocHGlobal(SizeOfBS2ScheduledLockUnlockZone * lockunlockzonesPtr.Count);
                IntPtr lockUnlockZonePtrToBeFreed = lockUnlockZonePtr;

                foreach (BS2ScheduledLockUnlockZone zoneunlockzone in lockunlockzonesPtr)
                {
                    Marshal.StructureToPtr(zoneunlockzone, lockUnlockZonePtrToBeFreed, false);
                    lockUnlockZonePtrToBeFreed = new IntPtr(lockUnlockZonePtrToBeFreed.ToInt64() + SizeOfBS2ScheduledLockUnlockZone);
                }

                // Unlike most SDK calls in this file, this write is made once with no retry loop.
                result = (BS2ErrorCode)API.BS2_SetScheduledLockUnlockZone(sdkContext, deviceID, lockUnlockZonePtr, (UInt32)lockunlockzonesPtr.Count);
                Marshal.FreeHGlobal(lockUnlockZonePtr);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)deviceID, "BS2_SetScheduledLockUnlockZone: " + result.ToString());
                }
                logMe(deviceID, "Zone set");
            }


            logMe(deviceID, "--- SCHEDULED LOCK/UNLOCK ZONE END");


            IntPtr lvlsPtr = IntPtr.Zero;
            UInt32 numLvls = 0;
            List<UInt32> lvlIds = new List<UInt32>();
            // The access level ID is idxTS*1000+g_id, the same formula
            // Device_Add_AG_TS_WithIOSerial uses for the level it puts in the access group.
            lvlIds.Add((uint)((idxTS * 1000) + g_id));

            // The buffer has four bytes per ID, and only the first is written because the list
            // holds a single ID.
            IntPtr lvlIdPtr = Marshal.AllocHGlobal(4 * lvlIds.Count);
            Marshal.WriteInt32(lvlIdPtr, (Int32)lvlIds[0]);
            int gcRetries = 0;
            while (gcRetries++ < SDKRetriesMax)
            {
                result = (BS2ErrorCode)API.BS2_GetAccessLevel(sdkContext, deviceID, lvlIdPtr, (uint)lvlIds.Count, out lvlsPtr, out numLvls);
                logMe(deviceID, (gcRetries - 1).ToString() + "x BS2_GetAccessLevel = " + result.ToString());
                if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                    break;
                Sleep2(SDKRetriesTimeout);
            }
            Marshal.FreeHGlobal(lvlIdPtr);

            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return ErrorMessage(Convert.ToInt64(deviceID), "BS2_GetAccessLevel " + result.ToString());

            // No level with that ID exists yet, so one is created with a single door schedule that
            // pairs the door ID from Device_Add_Door with schedule idxTS.
            if (numLvls == 0)
            {
                level.id = (uint)((idxTS * 1000) + g_id);

                // Truncated to BS2_MAX_NAME_LEN-1 characters with NUL padding, as for schedule
                // names.
                Char[] chlvlName = new Char[BS2Environment.BS2_MAX_NAME_LEN];
                for (int x = 0; x < alName.Length; x++)
                {
                    if (x < (BS2Environment.BS2_MAX_NAME_LEN - 1))
                        chlvlName[x] = alName[x];
                }
                byte[] bname = Encoding.UTF8.GetBytes(chlvlName);
                System.Array.Clear(level.name, 0, BS2Environment.BS2_MAX_NAME_LEN);
                System.Array.Copy(bname, level.name, bname.Length);

                level.numDoorSchedules = 1;
                level.doorSchedules[0].doorID = deviceIDSlave != 0 ? deviceIDSlave : deviceID;
                level.doorSchedules[0].scheduleID = (uint)idxTS;
                // The new level stays in AccessLevelList4Device, so the write-back below sends it
                // again together with any levels that were read.
                AccessLevelList4Device.Add(level);
                int SizeOfBS2AccessLevel = Marshal.SizeOf(typeof(BS2AccessLevel));
                IntPtr accessLevelsFuturePtr = Marshal.AllocHGlobal(SizeOfBS2AccessLevel * AccessLevelList4Device.Count);
                IntPtr accessLevelsFuturePtr2 = accessLevelsFuturePtr;

                foreach (BS2AccessLevel lvl in AccessLevelList4Device)
                {
                    Marshal.StructureToPtr(lvl, accessLevelsFuturePtr2, false);
                    accessLevelsFuturePtr2 = new IntPtr(accessLevelsFuturePtr2.ToInt64() + SizeOfBS2AccessLevel);
                }

                gcRetries = 0;
                while (gcRetries++ < SDKRetriesMax)
                {
                    result = (BS2ErrorCode)API.BS2_SetAccessLevel(sdkContext, deviceID, accessLevelsFuturePtr, (uint)AccessLevelList4Device.Count);
                    logMe(deviceID, (gcRetries - 1).ToString() + "x BS2_SetAccessLevel = " + result.ToString());
                    if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                        break;
                    Sleep2(SDKRetriesTimeout);
                }

                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    Marshal.FreeHGlobal(accessLevelsFuturePtr);
                    return ErrorMessage((int)result, "Can't add access level for " + alName + " to device '" + 
                        m_DeviceHandle[idxDevice].ToString() + "," + m_DeviceID[idxDevice].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                }

                Marshal.FreeHGlobal(accessLevelsFuturePtr);

            }
            // This is zero only when both device IDs are zero. When a level was just created,
            // numLvls is 0, the loop below reads nothing, and only the new level is written again.
            UInt32 deviceIDToSearchForAccessLevel = deviceIDSlave > 0 ? deviceIDSlave : deviceID;
            if (deviceIDToSearchForAccessLevel > 0)
            {
                IntPtr readPtr = lvlsPtr;
                int lvlSizeOfBS2AccessLevel = Marshal.SizeOf(typeof(BS2AccessLevel));

                for (int i = 0; i < numLvls; i++)
                {
                    BS2AccessLevel readlevel = (BS2AccessLevel)Marshal.PtrToStructure(readPtr, typeof(BS2AccessLevel));
                    Boolean lookForDoor = true;

                    // Looks for an entry that already pairs this door with schedule idxTS, so
                    // repeated calls do not add duplicates.
                    for (int y = 0; y < readlevel.numDoorSchedules; y++)
                    {
                        if (readlevel.doorSchedules[y].doorID == deviceIDToSearchForAccessLevel
                            && readlevel.doorSchedules[y].scheduleID == idxTS)
                        {
                            lookForDoor = false;
                        }
                    }

                    if (lookForDoor)
                    {
                        // The missing pair is appended at index numDoorSchedules and the count is
                        // raised by one.
                        readlevel.doorSchedules[readlevel.numDoorSchedules].doorID = deviceIDToSearchForAccessLevel;
                        readlevel.doorSchedules[readlevel.numDoorSchedules].scheduleID = (uint)idxTS;
                        readlevel.numDoorSchedules++;
                    }

                    // Every level that was read is queued for write-back, whether it was changed
                    // or not.
                    AccessLevelList4Device.Add(readlevel);
                    readPtr = new IntPtr(readPtr.ToInt64() + lvlSizeOfBS2AccessLevel);
                }
                // All levels have been copied into managed structs at this point, so the SDK
                // buffer can be released before the write.
                API.BS2_ReleaseObject(lvlsPtr);

                IntPtr accessLevelsFuturePtr3 = Marshal.AllocHGlobal(lvlSizeOfBS2AccessLevel * AccessLevelList4Device.Count);
                IntPtr accessLevelsFuturePtr4 = accessLevelsFuturePtr3;

                foreach (BS2AccessLevel lvl in AccessLevelList4Device)
                {
                    Marshal.StructureToPtr(lvl, accessLevelsFuturePtr4, false);
                    accessLevelsFuturePtr4 = new IntPtr(accessLevelsFuturePtr4.ToInt64() + lvlSizeOfBS2AccessLevel);
                }

                gcRetries = 0;
                while (gcRetries++ < SDKRetriesMax)
                {
                    result = (BS2ErrorCode)API.BS2_SetAccessLevel(sdkContext, deviceID, accessLevelsFuturePtr3, (uint)AccessLevelList4Device.Count);
                    logMe(deviceID, (gcRetries - 1).ToString() + "x BS2_SetAccessLevel = " + result.ToString());
                    if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                        break;
                    Sleep2(SDKRetriesTimeout);
                }
                Marshal.FreeHGlobal(accessLevelsFuturePtr3);

                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)result, "Can't update access level for " + alName + " to device '" + 
                        m_DeviceHandle[idxDevice].ToString() + "," + m_DeviceID[idxDevice].ToString() + "," + m_NumOfDevice.ToString() + "'!");
            }
            // Callers check only that this parses to a non-zero number.
            return idxTS.ToString();
        }

        /// <summary>
        /// Maps the external ts_id to a device schedule index through the per-device list, keyed
        /// "_"+ts_id. A known index skips the schedule write and only ensures the door and access
        /// level. An unknown one gets a new index, the schedule is written, the index is recorded,
        /// and then the access level is added. It returns the index or an error message. When
        /// tsName is null nothing is done and "0" is returned, which callers read as failure.
        /// </summary>
        public string Device_Add_TS(
            UInt32 deviceID
            ,UInt32 deviceIDSlave
            ,int ts_id
            ,int g_id
            ,string tsName
            ,string tsDetails
            ,uint io_serial_number
            ,uint relayActive
            ,string exitButton
            ,string exitButtonSwitch
            ,uint autoLockTimeout
            ,string scheduledLockUnlockZone)
        {
            int idxTS = 0;
            string res = "";
            int alIDX = 0;
            if (tsName != null)
            {
                string key4TS = "_" + ts_id.ToString();
                Hashtable tsList = GetTSList(deviceID);
                if (tsList.Contains(key4TS))
                {
                    object val = tsList[key4TS];
                    if (val != null)
                        Int32.TryParse(val.ToString(), out idxTS);
                }

                // Here the access level name passed is "ts_id#tsName", while the new-schedule path
                // below passes only tsName; the name is used only if Device_Add_AL has to create
                // the level.
                if (idxTS > 0)
                {
                    res = Device_Add_AL(deviceID, deviceIDSlave, idxTS, g_id
                        , ts_id.ToString() + "#" + tsName
                        , io_serial_number
                        , relayActive
                        , exitButton
                        , exitButtonSwitch
                        , autoLockTimeout
                        , scheduledLockUnlockZone
                    );
                    Int32.TryParse(res, out alIDX);
                    if (alIDX == 0)
                        return res;
                    return idxTS.ToString();
                }

                // A new index is the number of cached entries plus 2, for example 5 when three
                // schedules are known.
                idxTS = tsList.Count + 2;

                int idxDevice = Device_GetIndex(deviceID);
                if (idxDevice == -1)
                    return ErrorMessage(Convert.ToInt64(deviceID), "Device_GetIndex: Can't connect to [" + deviceID.ToString() + "]");

                // ADD TIME SCHEDULE
                string m_Res = SetAccessSchedule(deviceID, (uint)idxTS, ts_id.ToString() + "#" + tsName, tsDetails,',');
                if (m_Res != "")
                    return m_Res;

                // The index is recorded only after the schedule write succeeds, so a failed write
                // leaves no cache entry behind.
                AddTSInList(deviceID, ts_id, idxTS);

                res = Device_Add_AL(deviceID, deviceIDSlave, idxTS, g_id, tsName
                    , io_serial_number
                    , relayActive
                    , exitButton
                    , exitButtonSwitch
                    , autoLockTimeout
                    , scheduledLockUnlockZone
                );

                Int32.TryParse(res, out alIDX);
                if (alIDX == 0)
                    return res;
            }
            return idxTS.ToString();
        }

        public string Device_Add_AG_TS(
             int ts_id
            , int g_id
            , uint deviceID
            , string groupName
            , string tsName
            , string tsDetails
            , uint relayActive
            , string exitButton
            , string exitButtonSwitch
            , uint autoLockTimeout
            , string scheduledLockUnlockZone
        )
        {
            // Passes io_serial_number 0, so the slave device settings are left untouched.
            return Device_Add_AG_TS_WithIOSerial(ts_id, g_id, deviceID, groupName, tsName, tsDetails, 0, relayActive, exitButton, exitButtonSwitch, autoLockTimeout, scheduledLockUnlockZone);
        }

        /// <summary>
        /// Main entry for granting a group access through a time schedule. It fills the schedule
        /// and group caches on first use for a device, and when io_serial_number is non-zero it
        /// enables OSDP on the device's only RS-485 slave. Through Device_Add_TS it makes sure the
        /// schedule, door and access level exist, then creates the access group keyed "g_id_ts_id"
        /// if it is missing. It returns the access group ID or an error message.
        /// </summary>
        public string Device_Add_AG_TS_WithIOSerial(
             int ts_id
            , int g_id
            , uint deviceID
            , string groupName
            , string tsName
            , string tsDetails
            , uint io_serial_number
            , uint relayActive
            , string exitButton
            , string exitButtonSwitch
            , uint autoLockTimeout
            , string scheduledLockUnlockZone
        )
        {
            // The caches are keyed "_"+deviceID, and Collect_All_TS and Collect_All_AG run only
            // when a device has no entry yet.
            if (!m_hTSList.Contains("_" + deviceID.ToString()))
                Collect_All_TS(deviceID);

            if (!m_hAGList.Contains("_" + deviceID.ToString()))
                Collect_All_AG(deviceID);

            int idxDevice = -1;
            int tsIDX = 0;
            int agIDX = 0;
            uint deviceIDSlave = 0;
            Hashtable hAG = null;

            // io_serial_number serves only as a switch here; its value is passed on to
            // Device_Add_TS unchanged.
            if (io_serial_number != 0)
            {
                IntPtr slaveDevicePtr = IntPtr.Zero;
                UInt32 numSlaveDevice = 0;
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetSlaveDevice(sdkContext, deviceID, out slaveDevicePtr, out numSlaveDevice);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)deviceID, "Exception Device_Add_AG_TS_WithIOSerial BS2_GetSlaveDevice:" + result.ToString());

                // The buffer is released now for results of zero or several slaves, since those
                // return below; the single-slave buffer is released after BS2_SetSlaveDevice.
                if (numSlaveDevice != 1)
                    API.BS2_ReleaseObject(slaveDevicePtr);
                if(numSlaveDevice == 0)
                    return ErrorMessage((int)deviceID, "Device_Add_AG_TS_WithIOSerial: io_serial_number set but no SLAVE device found");

                if (numSlaveDevice > 1)
                    return ErrorMessage((int)deviceID, "Device_Add_AG_TS_WithIOSerial: io_serial_number set and more than 1 SLAVE device found. Multiple slave devices not supported this way.");
                


                IntPtr slaveDevice2Ptr = slaveDevicePtr;
                // The flag is changed inside the SDK-owned buffer, and the same buffer is sent
                // back so the slave's other settings are kept.
                BS2Rs485SlaveDevice readslaveDevice = (BS2Rs485SlaveDevice)Marshal.PtrToStructure(slaveDevice2Ptr, typeof(BS2Rs485SlaveDevice));
                readslaveDevice.enableOSDP = 1;
                Marshal.StructureToPtr(readslaveDevice, slaveDevice2Ptr, false);

                result = (BS2ErrorCode)API.BS2_SetSlaveDevice(sdkContext, deviceID, slaveDevicePtr, numSlaveDevice);
                API.BS2_ReleaseObject(slaveDevicePtr);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    return ErrorMessage((int)deviceID, "Device_Add_AG_TS_WithIOSerial: BS2_SetSlaveDevice " + result.ToString());
            }

            try
            {
                // When deviceID is a known slave, it becomes deviceIDSlave and its master is
                // addressed instead. For example, if m_slave_master maps 200 to 100, a call for
                // 200 writes door 200 on device 100.
                if (m_slave_master.ContainsKey(deviceID))
                {
                    deviceIDSlave = deviceID;
                    deviceID = Convert.ToUInt32(m_slave_master[deviceID]);
                }

                // idxDevice is used only in the group error message below.
                idxDevice = Device_GetIndex(deviceID);
                string tsResult = Device_Add_TS(deviceID, deviceIDSlave, ts_id, g_id, tsName, tsDetails
                    , io_serial_number
                    , relayActive
                    , exitButton
                    , exitButtonSwitch
                    , autoLockTimeout
                    , scheduledLockUnlockZone);

                Int32.TryParse(tsResult, out tsIDX);
                if (tsIDX == 0)
                    return tsResult;

                // For example, g_id 4 and ts_id 9 give key "4_9".
                string key4Check = g_id.ToString() + "_" + ts_id.ToString();
                hAG = GetAGList(deviceID);
                if (hAG.Contains(key4Check))
                    Int32.TryParse((string)hAG[key4Check], out agIDX);
            }
            catch (Exception ex)
            {
                return ErrorMessage((int)deviceID,"Exception Device_Add_TS.1:" + ex.ToString());
            }

            try
            { 
                if (agIDX == 0)
                {
                    // A new group ID is the number of cached groups plus 2.
                    agIDX = hAG.Count + 2;
                    List<BS2AccessGroup> AccessGroupList2Send = new List<BS2AccessGroup>();
                    BS2AccessGroup accessGroup = Util.AllocateStructure<BS2AccessGroup>();
                    accessGroup.id = (UInt32)agIDX;
                    // For example, g_id 4, ts_id 9 and "Staff" give the stored name "4_9#Staff".
                    groupName = g_id.ToString() + "_" + ts_id.ToString() + "#" + groupName;

                    accessGroup.name = new byte[BS2Environment.BS2_MAX_NAME_LEN];
                    byte[] bgName = Encoding.UTF8.GetBytes(groupName);

                    // Copies byte i for each character index i, stopping at BS2_MAX_NAME_LEN-1
                    // bytes, so the last byte of the zeroed name array stays NUL.
                    for (int i = 0; i < groupName.Length; i++)
                    {
                        if (i < (BS2Environment.BS2_MAX_NAME_LEN - 1))
                            accessGroup.name[i] = bgName[i];
                    }

                    accessGroup.numOflevelUnion.numAccessLevels = 1;
                    // The group's single access level is tsIDX*1000+g_id, the ID Device_Add_AL
                    // created or updated.
                    accessGroup.levelUnion.accessLevels[0] = (uint)((tsIDX * 1000) + g_id);

                    
                    
                    AccessGroupList2Send.Add(accessGroup);

                    int SizeOfBS2AccessGroup = Marshal.SizeOf(typeof(BS2AccessGroup));
                    IntPtr accessGroupsPtr = Marshal.AllocHGlobal(SizeOfBS2AccessGroup * AccessGroupList2Send.Count);
                    IntPtr accessGroups2Ptr = accessGroupsPtr;
                    
                    foreach (BS2AccessGroup ag in AccessGroupList2Send)
                    {
                        Marshal.StructureToPtr(ag, accessGroups2Ptr, false);
                        accessGroups2Ptr = new IntPtr(accessGroups2Ptr.ToInt64() + SizeOfBS2AccessGroup);
                    }

                    int gcRetries = 0;
                    BS2ErrorCode result = 0;

                    while (gcRetries++ < SDKRetriesMax)
                    {
                        result = (BS2ErrorCode)API.BS2_SetAccessGroup(sdkContext, deviceID, accessGroupsPtr, (UInt32)AccessGroupList2Send.Count);
                        logMe(deviceID, (gcRetries - 1).ToString() + "x BS2_SetAccessGroup = " + result.ToString());
                        if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                            break;
                        Sleep2(SDKRetriesTimeout);
                    }

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        Marshal.FreeHGlobal(accessGroupsPtr);
                        return ErrorMessage((int)result, "Can't add access group " + 
                            groupName + " TWICE(?) to device '" + m_DeviceHandle[idxDevice].ToString() + "," + m_DeviceID[idxDevice].ToString() + "," + m_NumOfDevice.ToString() + "'!");
                    }
                    
                    // The group is cached only after the device accepted it, so a later call for
                    // the same key skips creating it.
                    AddAGInList(deviceID, ts_id, g_id, agIDX);
                    
                    Marshal.FreeHGlobal(accessGroupsPtr);
                }
            }
            catch (Exception ex)
            {
                return ErrorMessage((int)deviceID, "Exception Device_Add_TS.2:" + ex.Message);
            }

            // Returns the existing or new group ID.
            return agIDX.ToString();
        }

        /// <summary>
        /// Only queues the user for removal; nothing is sent to the device until Users_Clear runs.
        /// The Hashtable uses the ID as both key and value, so queuing the same user twice has no
        /// effect.
        /// </summary>
        public string User_Clear(uint deviceID, uint user_id)
        {
            Hashtable hUsersToClear = usersToClearByDeviceId.ContainsKey(deviceID) ?
                usersToClearByDeviceId[deviceID] :
                new Hashtable();
            if(!hUsersToClear.ContainsKey(user_id))
                hUsersToClear.Add(user_id, user_id);
            usersToClearByDeviceId[deviceID] = hUsersToClear;

            return "";
        }

        /// <summary>
        /// Each queued user ID expands to ten device user IDs, uid*10 through uid*10+9, each
        /// written as a decimal UTF-8 string padded with zeros to BS2_USER_ID_SIZE bytes. For
        /// example, user 42 removes "420" to "429". With an empty queue the buffer size is 0, no
        /// SDK call is made, and "" is returned. The queue is emptied after success and after an
        /// exception.
        /// </summary>
        public string Users_Clear(uint deviceID)
        {
            Hashtable hUsersToClear = usersToClearByDeviceId.ContainsKey(deviceID) ?
                usersToClearByDeviceId[deviceID] : 
                new Hashtable();
            // Room for ten fixed-size IDs per queued user, allocated before connecting, so every
            // return path below frees it.
            IntPtr uidPtr = Marshal.AllocHGlobal(BS2Environment.BS2_USER_ID_SIZE * 10 * hUsersToClear.Count);
            try
            {
                Int32 idxDevice = -1;
                // An empty string means the device is connected.
                string connError = Device_ConnectIfNecessary(deviceID, out idxDevice);
                if (connError != "")
                {
                    Marshal.FreeHGlobal(uidPtr);
                    return "User_Clear::" + connError;
                }

                IntPtr uidWritePtr = uidPtr;
                int numUserIDs = 0;
                foreach (DictionaryEntry entry in hUsersToClear)
                {
                    // The values are the uint IDs stored by User_Clear, so unboxing to UInt32
                    // matches.
                    UInt32 uid = (UInt32)entry.Value;
                    for (UInt32 i = 0; i < 10; i++)
                    {
                        numUserIDs++;
                        UInt32 uIDX = uid * 10 + i;
                        Byte[] userIDBytesFull = new Byte[BS2Environment.BS2_USER_ID_SIZE];
                        Byte[] userIDBytes = Encoding.UTF8.GetBytes(uIDX.ToString());
                        System.Array.Clear(userIDBytesFull, 0, BS2Environment.BS2_USER_ID_SIZE);
                        System.Array.Copy(userIDBytes, 0, userIDBytesFull, 0, userIDBytes.Length);
                        Marshal.Copy(userIDBytesFull, 0, uidWritePtr, BS2Environment.BS2_USER_ID_SIZE);
                        // Advances by one fixed-size slot, so the IDs lie back to back as the SDK
                        // expects.
                        uidWritePtr = uidWritePtr + BS2Environment.BS2_USER_ID_SIZE;
                    }
                }
                if (numUserIDs > 0)
                {
                    int result = API.BS2_RemoveUser(sdkContext, deviceID, uidPtr, (UInt32)numUserIDs);
                    if (result != (int)BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        Marshal.FreeHGlobal(uidPtr);   // the users stay marked for clearing
                        return ErrorMessage(result, "User_Clear: Can't remove users from [" + deviceID.ToString() + "]");
                    }
                }
            }
            catch (Exception e)
            {
                Marshal.FreeHGlobal(uidPtr);
                // Unlike an SDK error, an exception still empties the queue.
                hUsersToClear.Clear();
                usersToClearByDeviceId[deviceID] = hUsersToClear;
                return e.ToString();
            }
            Marshal.FreeHGlobal(uidPtr);
            hUsersToClear.Clear();
            usersToClearByDeviceId[deviceID] = hUsersToClear;
            return "";
        }

        public string Device_Clear_AGTS(uint deviceID)
        {
            // Differs from Device_Clear only in the last flag passed to Device_Clear_Complete.
            return Device_Clear_Complete(deviceID, true, true, false);
        }

        public string Device_Clear(UInt32 deviceID)
        {
            return Device_Clear_Complete(deviceID, true, true, true);
        }
    }
}
