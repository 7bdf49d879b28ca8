/*
 * Wraps native SDK calls for access terminals: reading operator lists, clearing and setting timed
 * anti-passback zones, reading and replacing auth groups used for matching, normalizing face
 * images and extracting face templates, plus version and logging helpers. Most public methods take
 * a device id and call the native API through the shared sdkContext. They report results as
 * strings: an empty string or the data on success, and an error text on failure. Arrays that the
 * SDK returns are walked by moving a pointer forward one marshalled struct size at a time, then
 * released with BS2_ReleaseObject. Arrays sent to the SDK are built in AllocHGlobal memory and
 * freed right after the call. Static fields at the end hold state shared by all instances in the
 * process.
 */
using System;
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Diagnostics;
using System.Reflection;
using System.Net.NetworkInformation;

namespace EvreRio
{
    public sealed partial class BioStarScannersV2 : IObjectSafety
    {

        #region Suprema
        // Get administrators for Suprema terminal
        public string GetAuthConfigOperators(UInt32 deviceID)
        {
            try
            {
                BS2SimpleDeviceInfo deviceInfo;
                // Device info is read first because GetNrOfAdminsSupported takes it to decide how
                // the terminal stores its operators.
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceID, out deviceInfo);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)errorCode, "GetAuthConfigOperators BS2_GetDeviceInfo");
                }
                int NrOfAdminsSupported = GetNrOfAdminsSupported(deviceID, deviceInfo);
                // The returned count picks the read path: 1000 reads the separate operator-level
                // list, and 10 reads the operators array inside the auth config. Any other value
                // returns an empty string, the same result as a device with no operators.
                if (NrOfAdminsSupported == 1000)
                {
                    string allOperators = "";
                    IntPtr pOut = IntPtr.Zero;
                    UInt32 nrOut = 0;
                    errorCode = (BS2ErrorCode)API.BS2_GetAllAuthOperatorLevelEx(sdkContext, deviceID, out pOut, out nrOut);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return "ERROR GetAuthConfigOperators BS2_GetAllAuthOperatorLevelEx: " + errorCode.ToString();
                    }
                    if (nrOut > 0)
                    {
                        IntPtr ptr = pOut;
                        int structSize = Marshal.SizeOf(typeof(BS2AuthOperatorLevel));
                        for (int i = 0; i < nrOut; i++)
                        {
                            BS2AuthOperatorLevel item = (BS2AuthOperatorLevel)Marshal.PtrToStructure(ptr, typeof(BS2AuthOperatorLevel));
                            // Each userID holds decimal digits that are integer-divided by 10, so
                            // a stored "12345" is reported as 1234. Ids are joined with ", ". A
                            // non-numeric id throws here and ends in the outer catch.
                            allOperators += (allOperators == "" ? "" : ", ") + (Convert.ToUInt32(Encoding.UTF8.GetString(item.userID)) / 10).ToString();
                            ptr = (IntPtr)((long)ptr + structSize);
                        }
                    }
                    // The SDK-owned list is released only after every entry has been copied out
                    // with PtrToStructure.
                    if (pOut != IntPtr.Zero)
                    {
                        API.BS2_ReleaseObject(pOut);
                    }
                    return allOperators;
                }
                else
                if (NrOfAdminsSupported == 10)
                {
                    BS2AuthConfig item_AuthConfig;
                    errorCode = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceID, out item_AuthConfig);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return "GetAuthConfig error: " + errorCode.ToString();
                    }
                    else
                    {
                        BS2AuthOperatorLevel[] operators = item_AuthConfig.operators;
                        string allOperators = "";
                        // Only the first numOperators entries of the fixed array are read, using
                        // the same divide-by-10 rule as the other path.
                        for (int i = 0; i < item_AuthConfig.numOperators; i++)
                        {
                            UInt32 userid = 0;
                            try
                            {
                                userid = Convert.ToUInt32(Encoding.UTF8.GetString(operators[i].userID)) / 10;
                            }
                            catch (Exception ex)
                            {
                                // One bad id aborts the whole listing: ids gathered so far are
                                // dropped and only the error text is returned.
                                return "ERROR: " + ex.Message;
                            }

                            allOperators += (allOperators == "" ? "" : ", ") + userid.ToString();
                        }
                        return allOperators;
                    }
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                return "ERROR GetAuthConfigOperators Exception: " + ex.Message;
            }
        }

        // Clear all APB on Suprema terminal
        public string ApbClear(UInt32 deviceID)
        {
            try
            {
                // Plain anti-passback zones are removed before timed ones. If the first removal
                // fails, the method returns at once and the timed zones stay on the device.
                BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_RemoveAllAntiPassbackZone(sdkContext, deviceID);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return "ERROR: BS2_RemoveAllAntiPassbackZone error: " + errorCode.ToString();
                }

                errorCode = (BS2ErrorCode)API.BS2_RemoveAllTimedAntiPassbackZone(sdkContext, deviceID);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return "ERROR: BS2_RemoveAllTimedAntiPassbackZone error: " + errorCode.ToString();
                }
            }
            catch (Exception ex)
            {
                return "ERROR: " + ex.Message;
            }
            // An empty string is the success signal for the caller.
            return "";
        }

        // Set APB on Suprema terminal with excludedGroups
        public string ApbSetApbTimed(UInt32 deviceID, UInt32 zoneId, UInt32 timeout, string excludedGroups)
        {
            try
            {
                BS2ErrorCode errorCode;
                // Builds a single timed zone whose only reader is the device itself. resetDuration
                // takes the timeout argument unchanged.
                BS2TimedAntiPassbackZone zone = Util.AllocateStructure<BS2TimedAntiPassbackZone>();
                zone.zoneID = zoneId;
                // The name is "Zone" plus the id, so zone 7 becomes "Zone7". The name buffer is
                // zeroed first so every byte after the text stays zero.
                byte[] rawName1 = System.Text.Encoding.UTF8.GetBytes("Zone" + zoneId.ToString());
                Array.Clear(zone.name, 0, BS2Environment.BS2_MAX_NAME_LEN);
                Array.Copy(rawName1, zone.name, rawName1.Length);
                zone.type = 0x00000000;
                zone.disabled = 0x00000000;
                zone.alarmed = 0x00000000;
                zone.resetDuration = timeout;

                // All five alarm slots are reset to device 0 and type 0.
                for (int j = 0; j < 5; j++)
                {
                    zone.alarm[j].deviceID = 0;
                    zone.alarm[j].type = 0x00000000;
                }

                zone.numReaders = 0x00000001;
                zone.readers[0].deviceID = deviceID;


                // The bypass count starts at zero and rises only for matched access groups. It
                // also serves as the next free index in bypassGroupIDs.
                zone.numBypassGroups = 0;
                if (excludedGroups != "")
                {
                    // excludedGroups is separated by "*", so "A*B" gives ["A","B"]. An empty
                    // string skips the group lookup, and no groups are bypassed.
                    var groups = excludedGroups.Split(new string[] { "*" }, StringSplitOptions.None);
                    // all groups on device
                    IntPtr pOut = IntPtr.Zero;
                    UInt32 nrOut = 0;
                    errorCode = (BS2ErrorCode)API.BS2_GetAllAccessGroup(sdkContext, deviceID, out pOut, out nrOut);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return "ERROR: ApbSetApbTimed - BS2_GetAllAccessGroup - error: " + errorCode.ToString();
                    }
                    logMe(deviceID, "excludedGroups = " + excludedGroups);
                    logMe(deviceID, "API.BS2_GetAllAccessGroup result OK, numAccessGroup = " + nrOut.ToString());
                    if (nrOut > 0)
                    {
                        IntPtr ptr = pOut;
                        int structSize = Marshal.SizeOf(typeof(BS2AccessGroup));
                        for (int i = 0; i < nrOut; i++)
                        {
                            BS2AccessGroup item = (BS2AccessGroup)Marshal.PtrToStructure(ptr, typeof(BS2AccessGroup));
                            string AGName = Encoding.UTF8.GetString(item.name).TrimEnd('\0');
                            logMe(deviceID, "AGName = " + AGName);
                            // Access group names are split on "#" and the part after the first "#"
                            // is compared with the excluded list. A group named "Staff#A" matches
                            // "A", and its id is added. A name with no "#" has no second part and
                            // throws into the outer catch.
                            var AGs = AGName.Split(new string[] { "#" }, StringSplitOptions.None);
                            if (Array.IndexOf(groups, AGs[1]) > -1)
                            {
                                logMe(deviceID, "zone.numBypassGroups = " + zone.numBypassGroups.ToString());
                                logMe(deviceID, "item.id = " + item.id.ToString());
                                zone.bypassGroupIDs[zone.numBypassGroups] = item.id;
                                zone.numBypassGroups++;
                            }
                            ptr = (IntPtr)((long)ptr + structSize);
                        }
                    }
                    // Released after the loop, since the matching ids were already copied into the
                    // zone.
                    API.BS2_ReleaseObject(pOut);
                }
                // Allocate memory.
                int objsize = Marshal.SizeOf(typeof(BS2TimedAntiPassbackZone));
                // The zone is marshalled into unmanaged memory and sent with a count of 1. The
                // buffer is freed right after the SDK call, before the result is checked. The
                // inner catch frees it if marshalling throws.
                IntPtr pData = Marshal.AllocHGlobal(objsize);
                try
                {
                    IntPtr temp = pData;
                    Marshal.StructureToPtr(zone, temp, false);
                    temp = (IntPtr)((long)temp + objsize);
                    errorCode = (BS2ErrorCode)API.BS2_SetTimedAntiPassbackZone(sdkContext, deviceID, pData, 1);
                    Marshal.FreeHGlobal(pData);
                    if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return "ERROR: BS2_SetTimedAntiPassbackZone error: " + errorCode.ToString();
                    }
                }
                catch (Exception ex)
                {
                    Marshal.FreeHGlobal(pData);
                    return "ERROR: ApbSetApbTimed: " + ex.Message;
                }
            }
            catch (Exception ex)
            {
                return "ERROR: ApbSetApbTimed: " + ex.Message;
            }
            return "";
        }
        #endregion

        #region DLL User
        /// <summary>
        /// Get version of current dll
        /// </summary>
        /// <returns>File version string</returns>
        public string getVersion()
        {
            // Reads FileVersion from the file of the executing assembly, so it reports this
            // library's version resource rather than the host program's.
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = fileVersionInfo.FileVersion;
            return version;
        }

        public string getSDKVersion()
        {
            // BS2_Version returns a pointer to a native ANSI string, which is copied into a
            // managed string.
            return Marshal.PtrToStringAnsi(API.BS2_Version());
        }

        public static string logMe(UInt32 dev_id, string msg)
        {
            // Returns an empty string and writes nothing, so the logMe calls in ApbSetApbTimed
            // leave no output. logMeZendenia is the variant that writes to disk.
            return "";
        }

        public string logMeZendenia(UInt32 dev_id, string msg)
        {
            // Device id 0 is never logged.
            if (dev_id > 0)
            {
                try
                {
                    // Appends to a text file named after the device id, so device 12 writes to
                    // 12.txt in a fixed log folder. The shared static log_sw is opened, written,
                    // flushed, closed and set back to null within each call.
                    log_sw = File.AppendText("C:\\ElbeTraSuprema\\ElbeTra-Local\\Logs Devices\\" + dev_id.ToString() + ".txt");
                    // A non-empty message gets a millisecond timestamp and "::" in front. An empty
                    // message writes a blank line.
                    if (msg != "")
                    {
                        log_sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "::" + msg);
                    }
                    else
                    {
                        log_sw.WriteLine(msg);
                    }
                    log_sw.Flush();
                    log_sw.Close();
                    log_sw = null;
                }
                catch (Exception ex)
                {
                    // Failures are returned as text instead of being thrown.
                    return ex.Message;
                }
            }
            return "";
        }

        #endregion

        public string getMatchingGroups(UInt32 deviceID)
        {
            int connIndex = -1;
            // Connects first if needed. A connection error is wrapped by ErrorMessage with the
            // code 666.
            string connError = Device_ConnectIfNecessary(deviceID, out connIndex);
            if (connError != "")
            {
                return ErrorMessage(666, "getMatchingGroups Device_ConnectIfNecessary " + connError);
            }
            BS2AuthConfig item;
            BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceID, out item);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "Cannot read getMatchingGroups from " + deviceID.ToString());
            }

            string AuthGroups = "";
            // Groups are listed only when group matching is switched on in the auth config.
            if (item.useGroupMatching == 1)
            {
                IntPtr pOut;
                UInt32 nrOut;
                IntPtr ptr;
                int structSize;
                int i;
                BS2AuthGroup info;
                errorCode = (BS2ErrorCode)API.BS2_GetAllAuthGroup(sdkContext, deviceID, out pOut, out nrOut);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)errorCode, "Cannot read BS2_GetAllAuthGroup from " + deviceID.ToString());
                }
                if (nrOut > 0)
                {
                    ptr = pOut;
                    structSize = Marshal.SizeOf(typeof(BS2AuthGroup));
                    for (i = 0; i < nrOut; i++)
                    {
                        info = (BS2AuthGroup)Marshal.PtrToStructure(ptr, typeof(BS2AuthGroup));
                        // Each group becomes "[id] name", with trailing NULs trimmed from the name
                        // and lines joined by CRLF.
                        AuthGroups += (AuthGroups == "" ? "" : "\r\n") + "[" + info.id.ToString() + "] " + Encoding.UTF8.GetString(info.name).TrimEnd('\0');
                        ptr = (IntPtr)((long)ptr + structSize);
                    }
                }
                API.BS2_ReleaseObject(pOut);
            }
            // The result is "Yes" or "No", then "***", then the list, for example "Yes***[1]
            // Front\r\n[2] Back" or "No***".
            return (item.useGroupMatching == 1 ? "Yes" : "No") + "***" + AuthGroups;
        }

        public string setMatchingGroups(UInt32 deviceID, string matchinggroups)
        {
            int connIndex = -1;
            string connError = Device_ConnectIfNecessary(deviceID, out connIndex);
            if (connError != "")
            {
                return ErrorMessage(666, "setMatchingGroups Device_ConnectIfNecessary " + connError);
            }

            string res = "";
            // The extended auth config is tried first, and an empty result means it succeeded, so
            // the method ends there. Only when it returns an error does the code below repeat the
            // same work through the plain auth config.
            res = setMatchingGroupsExt(deviceID, matchinggroups);
            if (res == "") return res;


            BS2AuthConfig item;
            BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceID, out item);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "Cannot read setMatchingGroups BS2_GetAuthConfig from " + deviceID.ToString());
            }
            // An empty matchinggroups turns matching off. Any other text turns it on.
            if (matchinggroups == "") { item.useGroupMatching = 0; } else { item.useGroupMatching = 1; }

            errorCode = (BS2ErrorCode)API.BS2_SetAuthConfig(sdkContext, deviceID, ref item);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "Cannot setMatchingGroups for " + deviceID.ToString());
            }

            // All existing groups are removed before new ones are written. The device ends up with
            // exactly the listed groups, or with none when matching is off.
            errorCode = (BS2ErrorCode)API.BS2_RemoveAllAuthGroup(sdkContext, deviceID);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "BS2_RemoveAllAuthGroup " + deviceID.ToString());
            }

            if (item.useGroupMatching == 1)
            {
                int iCol = 0;
                List<BS2AuthGroup> authGroupList = new List<BS2AuthGroup>();

                // Update all items
                string[] MyRefGroups = matchinggroups.Split(new string[] { "**" }, StringSplitOptions.None);
                for (int rri = 0; rri < MyRefGroups.Length; rri++)
                {
                    iCol++;
                    string[] GroupInfo = MyRefGroups[rri].Split(new string[] { "*" }, StringSplitOptions.None);

                    BS2AuthGroup authGroup = Util.AllocateStructure<BS2AuthGroup>();
                    authGroup.id = Convert.ToUInt32(GroupInfo[0]);
                    byte[] rawName1 = System.Text.Encoding.UTF8.GetBytes(GroupInfo[1]);
                    Array.Clear(authGroup.name, 0, BS2Environment.BS2_MAX_NAME_LEN);
                    Array.Copy(rawName1, authGroup.name, rawName1.Length);
                    authGroupList.Add(authGroup);
                }

                int structSize = Marshal.SizeOf(typeof(BS2AuthGroup));
                // The structs are laid back to back in one unmanaged block of count times struct
                // size, and the count is passed to the SDK with it.
                IntPtr pAuthGroup = Marshal.AllocHGlobal(structSize * authGroupList.Count);
                IntPtr ptr = pAuthGroup;
                foreach (BS2AuthGroup authGroup in authGroupList)
                {
                    Marshal.StructureToPtr(authGroup, ptr, false);
                    ptr = (IntPtr)((long)ptr + structSize);
                }

                errorCode = (BS2ErrorCode)API.BS2_SetAuthGroup(sdkContext, deviceID, pAuthGroup, (UInt32)authGroupList.Count);
                // Freed right after the call, whatever the result.
                Marshal.FreeHGlobal(pAuthGroup);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)errorCode, "BS2_SetAuthGroup " + deviceID.ToString());
                }
            }
            return "";
        }

        public string setMatchingGroupsExt(UInt32 deviceID, string matchinggroups)
        {
            BS2AuthConfigExt item;
            // Follows the same steps as the fallback in setMatchingGroups, but against the
            // extended auth config: read it, set useGroupMatching, write it back, remove all
            // groups, then write the parsed list.
            BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_GetAuthConfigExt(sdkContext, deviceID, out item);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "Cannot read setMatchingGroups BS2_GetAuthConfig from " + deviceID.ToString());
            }
            // As in the plain path, an empty string disables matching and any other text enables
            // it.
            if (matchinggroups == "") { item.useGroupMatching = 0; } else { item.useGroupMatching = 1; }

            errorCode = (BS2ErrorCode)API.BS2_SetAuthConfigExt(sdkContext, deviceID, ref item);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "Cannot setMatchingGroups for " + deviceID.ToString());
            }
            // Removing all groups here, before the new list is written, also clears the groups
            // when matching is being turned off.
            errorCode = (BS2ErrorCode)API.BS2_RemoveAllAuthGroup(sdkContext, deviceID);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "BS2_RemoveAllAuthGroup " + deviceID.ToString());
            }
            if (item.useGroupMatching == 1)
            {
                int iCol = 0;
                List<BS2AuthGroup> authGroupList = new List<BS2AuthGroup>();

                // Update all items
                string[] MyRefGroups = matchinggroups.Split(new string[] { "**" }, StringSplitOptions.None);
                for (int rri = 0; rri < MyRefGroups.Length; rri++)
                {
                    iCol++;
                    string[] GroupInfo = MyRefGroups[rri].Split(new string[] { "*" }, StringSplitOptions.None);

                    BS2AuthGroup authGroup = Util.AllocateStructure<BS2AuthGroup>();
                    authGroup.id = Convert.ToUInt32(GroupInfo[0]);
                    byte[] rawName1 = System.Text.Encoding.UTF8.GetBytes(GroupInfo[1]);
                    Array.Clear(authGroup.name, 0, BS2Environment.BS2_MAX_NAME_LEN);
                    Array.Copy(rawName1, authGroup.name, rawName1.Length);
                    authGroupList.Add(authGroup);
                }

                int structSize = Marshal.SizeOf(typeof(BS2AuthGroup));
                // One contiguous unmanaged block holds every group; it is freed immediately after
                // BS2_SetAuthGroup returns.
                IntPtr pAuthGroup = Marshal.AllocHGlobal(structSize * authGroupList.Count);
                IntPtr ptr = pAuthGroup;
                foreach (BS2AuthGroup authGroup in authGroupList)
                {
                    Marshal.StructureToPtr(authGroup, ptr, false);
                    ptr = (IntPtr)((long)ptr + structSize);
                }

                errorCode = (BS2ErrorCode)API.BS2_SetAuthGroup(sdkContext, deviceID, pAuthGroup, (UInt32)authGroupList.Count);
                Marshal.FreeHGlobal(pAuthGroup);
                if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)errorCode, "BS2_SetAuthGroup " + deviceID.ToString());
                }
            }
            return "";
        }

        public string ImageToFaceTemplate(UInt32 deviceID, string imageData)
        {
            // imageData is base64 text. Invalid input throws FormatException before anything is
            // allocated.
            byte[] bytes = System.Convert.FromBase64String(imageData);

            // copy ImgBuf to unmanaged space
            IntPtr imagePtr = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, imagePtr, bytes.Length);

            BS2TemplateEx templateex;
            UInt32 iOutResultBufferSize;

            // The normalized image goes into a fixed 40960-byte unmanaged buffer. The SDK reports
            // how many bytes it used in iOutResultBufferSize.
            IntPtr ptnewFaceImageBuffer = Marshal.AllocHGlobal(40960);
            BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_GetNormalizedImageFaceEx(sdkContext, deviceID, imagePtr, Convert.ToUInt32(bytes.Length), ptnewFaceImageBuffer, out iOutResultBufferSize);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                Marshal.FreeHGlobal(imagePtr);
                Marshal.FreeHGlobal(ptnewFaceImageBuffer);
                return ErrorMessage((int)errorCode, "ImageToFaceTemplate API.BS2_GetNormalizedImageFaceEx " + deviceID.ToString());
            }

            // The template is extracted from only the used part of the normalized buffer. Both
            // unmanaged buffers are freed on each path before the method returns.
            errorCode = (BS2ErrorCode)API.BS2_ExtractTemplateFaceEx(sdkContext, deviceID, ptnewFaceImageBuffer, iOutResultBufferSize, 0, out templateex);
            Marshal.FreeHGlobal(imagePtr);
            Marshal.FreeHGlobal(ptnewFaceImageBuffer);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)errorCode, "ImageToFaceTemplate " + deviceID.ToString());
            }
            // The template bytes are turned into text by ByteArrayToString.
            return ByteArrayToString(templateex.data);
        }

        public string GetNormalizedImageFaceEx(UInt32 deviceID, string imageData)
        {
            // copy incoming imagedata request
            byte[] bytes = System.Convert.FromBase64String(imageData);

            // copy ImgBuf to unmanaged space
            IntPtr imagePtr = Marshal.AllocHGlobal(bytes.Length);
            // The decoded image is copied to unmanaged memory because the SDK call takes a raw
            // pointer and a length.
            Marshal.Copy(bytes, 0, imagePtr, bytes.Length);

            // allocate and get normalized image buffer
            IntPtr ptnewFaceImageBuffer = Marshal.AllocHGlobal(40960);
            UInt32 iOutResultBufferSize;
            BS2ErrorCode errorCode = (BS2ErrorCode)API.BS2_GetNormalizedImageFaceEx(sdkContext, deviceID, imagePtr, Convert.ToUInt32(bytes.Length), ptnewFaceImageBuffer, out iOutResultBufferSize);
            // The input buffer is freed as soon as normalization returns, on both success and
            // failure.
            Marshal.FreeHGlobal(imagePtr);
            if (errorCode != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                Marshal.FreeHGlobal(ptnewFaceImageBuffer);
                return ErrorMessage((int)errorCode, "GetNormalizedImageFaceEx " + deviceID.ToString());
            }

            // allocate a byte array and populate it
            byte[] NormalizedImageFace = new byte[(int)iOutResultBufferSize];
            Array.Clear(NormalizedImageFace, 0, (int)iOutResultBufferSize);
            Marshal.Copy(ptnewFaceImageBuffer, NormalizedImageFace, 0, (int)iOutResultBufferSize);
            Marshal.FreeHGlobal(ptnewFaceImageBuffer);

            // The normalized image bytes are returned as text produced by ByteArrayToString.
            return ByteArrayToString(NormalizedImageFace);
        }

        /// <summary>
        /// Buffers preallocated per instance: 512 * 1000 = 512000 bytes and 250 * 1000 = 250000
        /// bytes.
        /// </summary>
        private byte[] m_StillcutData = new byte[512 * 1000];
        private byte[] m_FaceTemplate = new byte[250 * 1000];
        public string m_DebugStr = "";

        /// <summary>
        /// Every static field from here on is shared by all instances of the class in the process.
        /// </summary>
        private static UInt32 m_NumOfDevice = 0;
        private static Dictionary<UInt32, BS2SimpleDeviceInfo> devicesInfo = new Dictionary<UInt32, BS2SimpleDeviceInfo>();
        private static System.Collections.Hashtable m_slave_master = new System.Collections.Hashtable();
        private static System.Collections.Hashtable m_hTSList = new System.Collections.Hashtable();
        private static System.Collections.Hashtable m_hAGList = new System.Collections.Hashtable();

        /// <summary>
        /// A static int fixed at 1000.
        /// </summary>
        private static int USER_BLOB_BUFFER_MAX_SIZE = 1000;
        /// <summary>
        /// Dictionaries keyed by a uint device id, so each device keeps its own blob array, blob
        /// count, operator lists and table of users to clear.
        /// </summary>
        private static Dictionary<uint, BS2UserFaceExBlob[]> userBlobBufferByDeviceId = new Dictionary<uint, BS2UserFaceExBlob[]>();
        private static Dictionary<uint, int> userBlobCountByDeviceId = new Dictionary<uint, int>();
        private static Dictionary<uint, List<uint>> operatorsBufferByDeviceId = new Dictionary<uint, List<uint>>();
        private static Dictionary<uint, List<uint>> operatorsBufferNOTByDeviceId = new Dictionary<uint, List<uint>>();
        private static Dictionary<uint, System.Collections.Hashtable> usersToClearByDeviceId = new Dictionary<uint, System.Collections.Hashtable>();
        /// <summary>
        /// log_sw is public and static. logMeZendenia reopens it on each call and leaves it null
        /// afterwards.
        /// </summary>
        public static System.IO.StreamWriter log_sw = null;

        /// <summary>
        /// Retry settings start at 1 and 500. Because they are public and static, a change applies
        /// to every instance.
        /// </summary>
        public static int SDKRetriesMax = 1;
        public static int SDKRetriesTimeout = 500;
    }
}
