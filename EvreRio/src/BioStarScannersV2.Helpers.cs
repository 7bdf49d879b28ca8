/*
 * Helpers for the BS2 side of BioStarScannersV2. Per-device lookup tables, held in hashtables
 * under the key "_" plus the device id, map schedule ids and group/schedule pairs to slot indices.
 * A BS2Door structure is built for a terminal or its slave. The terminal's event log is read into
 * the pipe-separated text shared with ElbeTra's reader: connect if needed, fetch the whole log,
 * filter it by time here, then release the SDK buffer.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace EvreRio
{
    public sealed partial class BioStarScannersV2 : IObjectSafety
    {
        // Back-off between SDK retries
        public void Sleep2(int milisec)
        {
            // Thread.Sleep throws ArgumentOutOfRangeException for negative values other than -1;
            // that is swallowed here, so such a value returns at once.
            try
            {
                System.Threading.Thread.Sleep(milisec);
            }
            catch (Exception)
            {
            }
        }

        // BS2 names the terminal in every call: focusing keeps it marked connected
        public void SetDevice_Focus(uint i)
        {
            m_DeviceHandle[i] = HANDLE_CONNECTED;
        }

        private Hashtable GetTSList(UInt32 deviceID)
        {
            // The inner table is created on first use, so the getter never returns null. Device 5
            // is kept under "_5".
            if (!m_hTSList.Contains("_" + deviceID.ToString()))
                m_hTSList.Add("_" + deviceID.ToString(), new Hashtable());
            return (Hashtable)m_hTSList["_" + deviceID.ToString()];
        }

        private void AddTSInList(UInt32 deviceID, int ts_id, int idx)
        {
            Hashtable h = GetTSList(deviceID);
            // Hashtable.Add throws on an existing key, so the old entry is removed first; adding
            // again overwrites it. The index is stored as a string.
            h.Remove("_" + ts_id.ToString());
            h.Add("_" + ts_id.ToString(), idx.ToString());
        }

        private Hashtable GetAGList(UInt32 deviceID)
        {
            if (!m_hAGList.Contains("_" + deviceID.ToString()))
                m_hAGList.Add("_" + deviceID.ToString(), new Hashtable());
            return (Hashtable)m_hAGList["_" + deviceID.ToString()];
        }

        private void AddAGInList(UInt32 deviceID, string ag_key, int idx)
        {
            Hashtable h = GetAGList(deviceID);
            h.Remove(ag_key);
            h.Add(ag_key, idx.ToString());
        }

        private void AddAGInList(UInt32 deviceID, int ts_id, int g_id, int idx)
        {
            // The key puts the group first: group 3 with schedule 7 gives "3_7".
            AddAGInList(deviceID, g_id.ToString() + "_" + ts_id.ToString(), idx);
        }

        // The door of the terminal, or of its slave: relay and exit button on the I/O module when one is named
        private BS2Door getDoorObject(uint deviceID, uint deviceIDSlave, uint io_serial_number, uint relayActive, string exitButton, string exitButtonSwitch, uint autoLockTimeout)
        {
            // With slave 12 and no I/O module, the door, relay and exit button all use 12. A
            // non-zero I/O serial moves only the relay and the exit button to that module.
            uint doorID = deviceIDSlave != 0 ? deviceIDSlave : deviceID;
            uint ioDevice = io_serial_number != 0 ? io_serial_number : doorID;
            BS2Door door = Util.AllocateStructure<BS2Door>();
            door.doorID = doorID;
            byte[] bname = Encoding.UTF8.GetBytes("Door " + doorID.ToString());
            Array.Copy(bname, door.name, bname.Length);
            door.entryDeviceID = doorID;
            door.relay.deviceID = ioDevice;
            door.relay.port = (byte)relayActive;
            door.exitButton.deviceID = ioDevice;
            // TryParse sets its out value to 0 on failure, so text that is not a byte from 0 to
            // 255 gives port 0 and switch type 0.
            byte.TryParse(exitButton, out door.exitButton.port);
            byte.TryParse(exitButtonSwitch, out door.exitButton.switchType);
            door.autoLockTimeout = autoLockTimeout;
            return door;
        }

        // Event log records since startTime, in the format of ElbeTra's: time^^user^^event^^tna^^device
        public string Device_ReadLogs_ByStartTime(uint ii, uint deviceID, int startTime, int maxLogs, bool ignoreConnectLogs, out int lastTime, out int foundLogsCount)
        {
            // With no newer record, the caller gets its own startTime back as lastTime and a count
            // of 0.
            lastTime = startTime;
            foundLogsCount = 0;
            int i = -1;
            string explainError = Device_ConnectIfNecessary(deviceID, out i);
            if (explainError != "") { return ErrorMessage(0, "Device_ReadLogs::" + explainError); }

            IntPtr logsPtr = IntPtr.Zero;
            uint logCount = 0;
            // Event id 0 and amount 0 ask for the log from its start, and the time filter is
            // applied below.
            BS2ErrorCode resInt = (BS2ErrorCode)API.BS2_GetLog(sdkContext, deviceID, 0, 0, out logsPtr, out logCount);
            if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)resInt, "Cannot read log records");
            }
            string logs = "";
            int structSize = Marshal.SizeOf(typeof(BS2Event));
            for (int j = 0; j < logCount; j++)
            {
                BS2Event e = (BS2Event)Marshal.PtrToStructure(logsPtr + j * structSize, typeof(BS2Event));
                // A record dated exactly startTime is kept, so passing the previous lastTime back
                // in returns the newest record of the previous call again.
                if (e.dateTime < startTime)
                    continue;
                lastTime = Math.Max(lastTime, (int)e.dateTime);
                // Records are separated by "|" and fields by "^^". The user id loses its trailing
                // NULs, and the event code is written as its enum name.
                logs += (logs == "" ? "" : "|") + Util.ConvertFromUnixTimestamp(e.dateTime).ToString("dd-MM-yyyy HH:mm:ss") + "^^" +
                    Encoding.ASCII.GetString(e.userID).TrimEnd('\0') + "^^" + ((BS2EventCodeEnum)e.code).ToString() + "^^" +
                    e.tnaKey.ToString() + "^^" + e.deviceID.ToString();
                foundLogsCount++;
                // A maxLogs of 0 or less sets no cap. The break still reaches the release below.
                if (maxLogs > 0 && foundLogsCount >= maxLogs)
                    break;
            }
            API.BS2_ReleaseObject(logsPtr);
            return logs;
        }
    }
}
