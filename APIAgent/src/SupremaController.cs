/*
 * Routes requests, each given as a name/value parameter collection, to one of two late-bound
 * scanner SDK objects, picking one per call by the exact "moduletype" text, and returns the SDK's
 * answer as a string. The constructor creates the SDK object for the module type it is given, and
 * later calls reuse it from a three-slot array. Each public wrapper converts the text parameters
 * with System.Convert, invokes the same-named SDK method through dynamic dispatch, and stores the
 * outcome in the shared result field before returning it. When a call throws, most wrappers
 * disconnect whatever numeric device id they can find, then return an error text from ErrorMessage
 * instead of rethrowing. A module type's slot must first be filled by Initialise_BSSDK; until
 * then, calls for that type fail on a null dynamic target and return the error text.
 */
using System;
using System.Collections.Specialized;

namespace APIAgent
{
    public class SupremaController
    {
        /// <summary>
        /// Holds the string produced by the last wrapper that assigned it. Every such call
        /// overwrites it, so its value belongs to whichever call ran last on this instance.
        /// </summary>
        public string result;
        /// <summary>
        /// Slot 1 holds the SDK1 object and slot 2 the SDK2 object, or null until created. Slot 0
        /// is never assigned in this class.
        /// </summary>
        public object[] esiisArray = new object[3];
        /// <summary>
        /// Only moduletype is read from the collection here, to create that SDK's object. The
        /// string Initialise_BSSDK returns is not kept, so a failed start shows only as an empty
        /// slot, which a later Initialise_BSSDK call can fill.
        /// </summary>
        public SupremaController(NameValueCollection parameters)
        {
            esiisArray[1] = null;
            esiisArray[2] = null;
            // With moduletype missing or unknown, neither slot is created, and every later wrapper
            // call fails until Initialise_BSSDK runs with a known type.
            Initialise_BSSDK(parameters);
        }

        /// <summary>
        /// Maps moduletype to its slot by exact, case-sensitive comparison: "SUPREMA" gives slot 1,
        /// "SUPREMA_SDK2" gives slot 2, and anything else, including null, gives null. The dynamic
        /// return type lets callers use either SDK class's methods without casts. Names and
        /// argument types are resolved at run time, so a call on a null result throws a binder
        /// exception, which the wrappers' catch blocks turn into an error string.
        /// </summary>
        private dynamic esiis(string moduletype)
        {
            if (moduletype == "SUPREMA")
            {
                return esiisArray[1];
            }
            else if (moduletype == "SUPREMA_SDK2")
            {
                return esiisArray[2];
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Creates at most the one SDK object named by moduletype, and only while its slot is
        /// empty, so repeated calls reuse the existing object. Returns "" on success, and also when
        /// moduletype names neither SDK. Otherwise it returns the bare exception text, because
        /// ErrorMessage adds no prefix for code 0.
        /// </summary>
        public string Initialise_BSSDK(NameValueCollection parameters)
        {


            try
            {
                if (esiisArray[1] == null && parameters["moduletype"] == "SUPREMA")
                {
                    // The object is stored before its own initialisation runs. If that step
                    // throws, the catch below empties the slot again, so a half-started object is
                    // not reused.
                    esiisArray[1] = new ElbeTra.BioStarScanners();
                    ((ElbeTra.BioStarScanners)esiisArray[1]).Initialise_BSSDK();
                    System.Console.WriteLine("COM Object SDK1 is created.");

                }

                if (esiisArray[2] == null && parameters["moduletype"] == "SUPREMA_SDK2")
                {
                    esiisArray[2] = new EvreRio.BioStarScannersV2();
                    ((EvreRio.BioStarScannersV2)esiisArray[2]).Initialise_BSSDK();
                    System.Console.WriteLine("COM Object SDK2 is created.");
                }
            }
            catch (Exception e)
            {
                // The slot is picked from moduletype again: "SUPREMA" clears slot 1, and any other
                // value clears slot 2.
                esiisArray[parameters["moduletype"] == "SUPREMA" ? 1 : 2] = null;   // initialised again at the next call
                return ErrorMessage(0, "ERROR Initialise_BSSDK EXCEPTION:" + e.Message);
            }

            return "";
        }

        /// <summary>
        /// Conversions follow System.Convert. A missing key yields null, which becomes 0 for the
        /// numeric types and false for setFocus. Text that is not a valid number or boolean throws
        /// FormatException and ends in the catch. For example, port "1234", DID "540" and setFocus
        /// "true" arrive at the SDK as int 1234, uint 540 and true.
        /// </summary>
        public string SearchDevice_ByIP2(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).SearchDevice_ByIP2(parameters["ip"], System.Convert.ToInt32(parameters["port"]), System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToBoolean(parameters["setFocus"]));
            }
            catch (Exception e)
            {
                // The disconnect happens only when DID parses as a uint and the module's slot
                // exists. Either way, the error text is still returned.
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR SearchDevice_ByIP2 EXCEPTION:" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs the same SDK search as SearchDevice_ByIP2, but the id sent is master_deviceID when
        /// that converts above 0, and DID otherwise. With master_deviceID "7" and DID "3", device 7
        /// is searched; with master_deviceID missing it converts to 0, and device 3 is searched.
        /// The failure path always disconnects DID.
        /// </summary>
        public string SearchDevice_ByIP3(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).SearchDevice_ByIP2(parameters["ip"], System.Convert.ToInt32(parameters["port"]), System.Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? System.Convert.ToUInt32(parameters["master_deviceID"]) : System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToBoolean(parameters["setFocus"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR SearchDevice_ByIP3 EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Sends both the device's own DID and its master_deviceID. On failure it is the master's
        /// id that gets disconnected, not DID.
        /// </summary>
        public string SearchDevice_ByIP2_Slave(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).SearchDevice_ByIP2_Slave(parameters["ip"], System.Convert.ToInt32(parameters["port"]), System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToBoolean(parameters["setFocus"]), System.Convert.ToUInt32(parameters["master_deviceID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["master_deviceID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR SearchDevice_ByIP2_Slave EXCEPTION:" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Calls the SDK's master variant with the same four converted arguments as
        /// SearchDevice_ByIP2.
        /// </summary>
        public string SearchDevice_ByIP2_Master(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).SearchDevice_ByIP2_Master(parameters["ip"], System.Convert.ToInt32(parameters["port"]), System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToBoolean(parameters["setFocus"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR SearchDevice_ByIP2_Master EXCEPTION:" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// returnDevicesList converts like setFocus, so a missing key sends false.
        /// </summary>
        public string searchSlave(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).searchSlave(System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToBoolean(parameters["returnDevicesList"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR searchSlave EXCEPTION:" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Clears result first, so success returns "" whatever an earlier call left there. Any
        /// value the SDK call returns is ignored. A failure disconnects nothing, because no device
        /// id is read.
        /// </summary>
        public string initSlaveList(NameValueCollection parameters)
        {
            result = "";
            try
            {
                esiis(parameters["moduletype"]).initSlaveList();
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR initSlaveList EXCEPTION:" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Queries by slaveId, but on failure disconnects master_deviceID. If master_deviceID is
        /// missing, TryParse fails on null and nothing is disconnected.
        /// </summary>
        public string slaveIsConnected(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).slaveIsConnected(System.Convert.ToUInt32(parameters["slaveId"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["master_deviceID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR slaveIsConnected EXCEPTION:" + e.Message);
            }
            return result;
        }

        /// <summary>
        /// This and the following DID-only wrappers share one shape: convert DID, call the
        /// same-named SDK method, and on any exception disconnect that DID before returning the
        /// error text.
        /// </summary>
        public string Device_ReadFinger(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_ReadFinger(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_ReadFinger EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string DeviceGetUserIds(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).DeviceGetUserIds(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR DeviceGetUserIds EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_ReadCard(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_ReadCard(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_ReadCard EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_ReadFace(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_ReadFace(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_ReadFace EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Collect_All_AG(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Collect_All_AG(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Collect_All_AG EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Collect_All_TS(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Collect_All_TS(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Collect_All_TS EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_Count_Elements(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_Count_Elements(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_Count_Elements EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Sends both the device (DID) and user_id. A missing user_id converts to 0 and is still
        /// sent, and only the device is disconnected on failure.
        /// </summary>
        public string User_Clear(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).User_Clear(System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToUInt32(parameters["user_id"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR User_Clear EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Users_Clear(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Users_Clear(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Users_Clear EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// The SDK receives the "i" value first and DID second. This is the reverse of the order
        /// used by the single-id wrappers above.
        /// </summary>
        public string Device_ClearAll_Logs(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_ClearAll_Logs(System.Convert.ToUInt32(parameters["i"]), System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_ClearAll_Logs EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// The device list goes to the SDK as raw text. Each numeric field is converted to the
        /// exact type shown, so a value out of that type's range ends in the catch: duress1 "300",
        /// for example, overflows Byte.
        /// </summary>
        public string AllDevices_AddTemplate(NameValueCollection parameters)
        {
            // Copies deviceslist into DID before the try so the failure path has an id to
            // disconnect. This writes into the caller's collection. The disconnect happens only if
            // that text is one plain uint: "12" disconnects device 12, while text holding several
            // ids parses to nothing and disconnects nothing.
            parameters["DID"] = parameters["deviceslist"];
            try
            {
                result = esiis(parameters["moduletype"]).AllDevices_AddTemplate(parameters["deviceslist"], parameters["stemplateData1"], parameters["stemplateData2"], System.Convert.ToUInt32(parameters["userID"]), parameters["userName"], parameters["userPwd"], System.Convert.ToInt32(parameters["fingerprints"]), System.Convert.ToInt32(parameters["fc1"]), System.Convert.ToInt32(parameters["fc2"]), System.Convert.ToInt32(parameters["adminLevel"]), System.Convert.ToInt32(parameters["securityLevel"]), parameters["sd"], parameters["ed"], System.Convert.ToByte(parameters["duress1"]), System.Convert.ToByte(parameters["duress2"]), System.Convert.ToUInt16(parameters["authMode"]), parameters["accessGroup"], System.Convert.ToByte(parameters["cardType"]), parameters["cardID"], parameters["cardCustom"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR AllDevices_AddTemplate EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Same argument list as AllDevices_AddTemplate, with extraCards passed as one more text
        /// argument at the end.
        /// </summary>
        public string AllDevices_AddTemplate_ExtraCards(NameValueCollection parameters)
        {
            parameters["DID"] = parameters["deviceslist"];
            try
            {
                result = esiis(parameters["moduletype"]).AllDevices_AddTemplate_ExtraCards(parameters["deviceslist"], parameters["stemplateData1"], parameters["stemplateData2"], System.Convert.ToUInt32(parameters["userID"]), parameters["userName"], parameters["userPwd"], System.Convert.ToInt32(parameters["fingerprints"]), System.Convert.ToInt32(parameters["fc1"]), System.Convert.ToInt32(parameters["fc2"]), System.Convert.ToInt32(parameters["adminLevel"]), System.Convert.ToInt32(parameters["securityLevel"]), parameters["sd"], parameters["ed"], System.Convert.ToByte(parameters["duress1"]), System.Convert.ToByte(parameters["duress2"]), System.Convert.ToUInt16(parameters["authMode"]), parameters["accessGroup"], System.Convert.ToByte(parameters["cardType"]), parameters["cardID"], parameters["cardCustom"], parameters["extraCards"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR AllDevices_AddTemplate_ExtraCards EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Always sends five header/image/template triples as text, whatever countfaces says; a key
        /// that is absent arrives as a null string. The dates come from startDate and expiryDate
        /// rather than sd and ed.
        /// </summary>
        public string AllDevices_AddFaceTemplate(NameValueCollection parameters)
        {
            parameters["DID"] = parameters["deviceslist"];
            try
            {
                result = esiis(parameters["moduletype"]).AllDevices_AddFaceTemplate(parameters["deviceslist"], System.Convert.ToUInt32(parameters["hasfaces"]), System.Convert.ToUInt32(parameters["countfaces"]), parameters["header1"], parameters["image1"], parameters["template1"], parameters["header2"], parameters["image2"], parameters["template2"], parameters["header3"], parameters["image3"], parameters["template3"], parameters["header4"], parameters["image4"], parameters["template4"], parameters["header5"], parameters["image5"], parameters["template5"], System.Convert.ToUInt32(parameters["userID"]), parameters["userName"], parameters["userPwd"], System.Convert.ToInt32(parameters["adminLevel"]), System.Convert.ToInt32(parameters["securityLevel"]), parameters["startDate"], parameters["expiryDate"], System.Convert.ToUInt16(parameters["authMode"]), parameters["accessGroup"], System.Convert.ToByte(parameters["cardType"]), parameters["cardID"], parameters["cardCustom"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR AllDevices_AddFaceTemplate EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Upload(NameValueCollection parameters)
        {
            // The copied list is converted to a uint for the SDK, so it must be a single numeric
            // id. Other text throws FormatException; that same text then fails TryParse, so
            // nothing is disconnected.
            parameters["DID"] = parameters["deviceslist"];
            try
            {
                result = esiis(parameters["moduletype"]).Upload(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Upload EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// The branch exists because the two SDKs take different argument lists. SDK2 receives
        /// relayActive, the two exit button values and auto_lock_timeout, plus a trailing empty
        /// string; SDK1 receives only the first six values. Dynamic dispatch would report a
        /// mismatched list only at run time.
        /// </summary>
        public string Device_Add_AG_TS(NameValueCollection parameters)
        {
            // Copied into DID so the fallback in the catch has the target device's id.
            parameters["DID"] = parameters["deviceID"];
            try
            {
                if (parameters["moduletype"] == "SUPREMA_SDK2")
                {
                    result = esiis(parameters["moduletype"]).Device_Add_AG_TS(System.Convert.ToInt32(parameters["ts_id"]), System.Convert.ToInt32(parameters["g_id"]), System.Convert.ToUInt32(parameters["deviceID"]), parameters["groupName"], parameters["tsName"], parameters["tsDetails"], System.Convert.ToUInt32(parameters["relayActive"]), parameters["exit_button"], parameters["exit_button_switch"], System.Convert.ToUInt32(parameters["auto_lock_timeout"]), "");
                }
                else
                {
                    result = esiis(parameters["moduletype"]).Device_Add_AG_TS(System.Convert.ToInt32(parameters["ts_id"]), System.Convert.ToInt32(parameters["g_id"]), System.Convert.ToUInt32(parameters["deviceID"]), parameters["groupName"], parameters["tsName"], parameters["tsDetails"]);
                }
            }
            catch (Exception e)
            {
                // Disconnects master_deviceID when it converts above 0, and DID otherwise. For
                // example, master_deviceID "0" or missing falls back to the deviceID copied into
                // DID.
                releaseCOMObj(System.Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? parameters["master_deviceID"] : parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_Add_AG_TS EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Branches the same way as Device_Add_AG_TS, with io_serial_number inserted as a uint
        /// after tsDetails in both argument lists.
        /// </summary>
        public string Device_Add_AG_TS_WithIOSerial(NameValueCollection parameters)
        {
            parameters["DID"] = parameters["deviceID"];
            try
            {
                if (parameters["moduletype"] == "SUPREMA_SDK2")
                {
                    result = esiis(parameters["moduletype"]).Device_Add_AG_TS_WithIOSerial(System.Convert.ToInt32(parameters["ts_id"]), System.Convert.ToInt32(parameters["g_id"]), System.Convert.ToUInt32(parameters["deviceID"]), parameters["groupName"], parameters["tsName"], parameters["tsDetails"], System.Convert.ToUInt32(parameters["io_serial_number"]), System.Convert.ToUInt32(parameters["relayActive"]), parameters["exit_button"], parameters["exit_button_switch"], System.Convert.ToUInt32(parameters["auto_lock_timeout"]), "");
                }
                else
                {
                    result = esiis(parameters["moduletype"]).Device_Add_AG_TS_WithIOSerial(System.Convert.ToInt32(parameters["ts_id"]), System.Convert.ToInt32(parameters["g_id"]), System.Convert.ToUInt32(parameters["deviceID"]), parameters["groupName"], parameters["tsName"], parameters["tsDetails"], System.Convert.ToUInt32(parameters["io_serial_number"]));
                }
            }
            catch (Exception e)
            {
                releaseCOMObj(System.Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? parameters["master_deviceID"] : parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_Add_AG_TS_WithIOSerial EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_Clear(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_Clear(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_Clear EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Reads from DID, but on failure disconnects master_deviceID instead when that converts
        /// above 0, as Device_Add_AG_TS does.
        /// </summary>
        public string Device_ReadTime(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_ReadTime(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(System.Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? parameters["master_deviceID"] : parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_ReadTime EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Sends only idx to the SDK. DID is read only by the failure path, so a request without
        /// DID disconnects nothing. Device_GetAll_TimeSchedules works the same way.
        /// </summary>
        public string Device_GetAll_AccessGroups(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_GetAll_AccessGroups(System.Convert.ToInt32(parameters["idx"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_GetAll_AccessGroups EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_GetAll_TimeSchedules(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_GetAll_TimeSchedules(System.Convert.ToInt32(parameters["idx"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_GetAll_TimeSchedules EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_GetIndex(NameValueCollection parameters)
        {
            try
            {
                // The SDK value is turned into text with ToString, so the caller gets that type's
                // string form. Device_IsConnected and Device_Disconnect do the same.
                result = esiis(parameters["moduletype"]).Device_GetIndex(System.Convert.ToUInt32(parameters["DID"])).ToString();
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_GetIndex EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs Device_CountLogs first with the same two converted values and discards its return;
        /// only the Device_ReadLogs output becomes the result. A failure in either call disconnects
        /// DID.
        /// </summary>
        public string Device_ReadLogs(NameValueCollection parameters)
        {
            try
            {
                esiis(parameters["moduletype"]).Device_CountLogs(System.Convert.ToUInt32(parameters["n"]), System.Convert.ToUInt32(parameters["DID"]));
                result = esiis(parameters["moduletype"]).Device_ReadLogs(System.Convert.ToUInt32(parameters["n"]), System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_ReadLogs EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_CountLogs(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_CountLogs(System.Convert.ToUInt32(parameters["n"]), System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_CountLogs EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_GetIPInfo(NameValueCollection parameters)
        {
            try
            {
                // Argument order matches Device_CountLogs: the "n" value first, then DID.
                result = esiis(parameters["moduletype"]).Device_GetIPInfo(System.Convert.ToUInt32(parameters["n"]), System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_GetIPInfo EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Needs no device id, so a failure returns the error text without any disconnect.
        /// CloseInternalUDP, getVersion and getSDKVersion behave the same way.
        /// </summary>
        public string SearchDevice_InLAN(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).SearchDevice_InLAN();
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR SearchDevice_InLAN EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string CloseInternalUDP(NameValueCollection parameters)
        {
            try
            {
                // Returns the SDK value directly rather than through result, so result keeps its
                // earlier content after this call.
                return esiis(parameters["moduletype"]).CloseInternalUDP();
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR CloseInternalUDP EXCEPTION: " + e.Message);
            }
        }

        /// <summary>
        /// The branch only changes how doorIndex is converted: UInt32 for SDK2 and Int32 for SDK1.
        /// The dynamic call binds using these runtime types, so each must match that SDK's method.
        /// </summary>
        public string Device_OpenDoor(NameValueCollection parameters)
        {
            try
            {
                if (parameters["moduletype"] == "SUPREMA_SDK2")
                {
                    result = esiis(parameters["moduletype"]).Device_OpenDoor(System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToUInt32(parameters["doorIndex"]), System.Convert.ToBoolean(parameters["onoff"]));
                }
                else
                {
                    result = esiis(parameters["moduletype"]).Device_OpenDoor(System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToInt32(parameters["doorIndex"]), System.Convert.ToBoolean(parameters["onoff"]));
                }
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_OpenDoor EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string GetAuthConfigOperators(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).GetAuthConfigOperators(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR GetAuthConfigOperators EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string ApbClear(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).ApbClear(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR ApbClear EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string ApbSetApbTimed(NameValueCollection parameters)
        {
            try
            {
                // zoneId and timeout convert to uint, while excludedGroups is passed through as
                // raw text.
                result = esiis(parameters["moduletype"]).ApbSetApbTimed(System.Convert.ToUInt32(parameters["DID"]), System.Convert.ToUInt32(parameters["zoneId"]), System.Convert.ToUInt32(parameters["timeout"]), parameters["excludedGroups"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR ApbSetApbTimed EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string DeviceGetAllAccessGroup(NameValueCollection parameters)
        {
            parameters["setFocus"] = "true";
            try
            {
                result = esiis(parameters["moduletype"]).DeviceGetAllAccessGroup(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR DeviceGetAllAccessGroup EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_WriteTime(NameValueCollection parameters)
        {
            parameters["setFocus"] = "true";
            try
            {
                result = esiis(parameters["moduletype"]).Device_WriteTime(System.Convert.ToUInt32(parameters["DID"]), parameters["theTime"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_WriteTime EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Forces setFocus to "true" in the caller's collection, then runs SearchDevice_ByIP3
        /// first, so ip, port and DID (or master_deviceID) must be present. Only an empty string
        /// from the search lets the configuration read go ahead. Any other text, whether the
        /// search's own output or its error message, is returned unchanged.
        /// </summary>
        public string GetIpConfigExt(NameValueCollection parameters)
        {
            parameters["setFocus"] = "true";
            result = SearchDevice_ByIP3(parameters);
            if (result != "")
                return result;
            try
            {
                result = esiis(parameters["moduletype"]).GetIpConfigExt(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR GetIpConfigExt EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string SetIpConfigExt(NameValueCollection parameters)
        {
            try
            {
                // No search runs first here, unlike GetIpConfigExt. url is passed to the SDK as
                // text.
                result = esiis(parameters["moduletype"]).SetIpConfigExt(System.Convert.ToUInt32(parameters["DID"]), parameters["url"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR SetIpConfigExt EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string SetCardConfig(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).SetCardConfig(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR SetCardConfig EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string WriteSmartCard(NameValueCollection parameters)
        {
            try
            {
                // userID goes to the SDK as text here, while the template wrappers convert it to
                // uint. useFaceTemplate converts to Int32, so a missing key sends 0.
                result = esiis(parameters["moduletype"]).WriteSmartCard(System.Convert.ToUInt32(parameters["DID"]), parameters["userID"], parameters["stemplateData1"], parameters["stemplateData2"], System.Convert.ToByte(parameters["duress1"]), System.Convert.ToByte(parameters["duress2"]), System.Convert.ToInt32(parameters["fingerprints"]), parameters["sd"], parameters["ed"], parameters["accessGroup"], parameters["pinCodeStr"], System.Convert.ToInt32(parameters["useFaceTemplate"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR WriteSmartCard EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string eraseCard(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).eraseCard(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR eraseCard EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string getMatchingGroups(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).getMatchingGroups(System.Convert.ToUInt32(parameters["DID"]));
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR getMatchingGroups EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string setMatchingGroups(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).setMatchingGroups(System.Convert.ToUInt32(parameters["DID"]), parameters["matchinggroups"]);
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR setMatchingGroups EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_IsConnected(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_IsConnected(System.Convert.ToUInt32(parameters["DID"])).ToString();
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_IsConnected EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string Device_Disconnect(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).Device_Disconnect(System.Convert.ToUInt32(parameters["DID"])).ToString();
            }
            catch (Exception e)
            {
                releaseCOMObj(parameters["DID"], parameters["moduletype"]);
                return ErrorMessage(0, "ERROR Device_Disconnect EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string getVersion(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).getVersion();
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR getVersion EXCEPTION: " + e.Message);
            }
            return result;
        }

        public string getSDKVersion(NameValueCollection parameters)
        {
            try
            {
                result = esiis(parameters["moduletype"]).getSDKVersion();
            }
            catch (Exception e)
            {
                return ErrorMessage(0, "ERROR getSDKVersion EXCEPTION: " + e.Message);
            }
            return result;
        }

        /// <summary>
        /// Returns the empty string without any SDK call; parameters are not read.
        /// </summary>
        public string Sleep2(NameValueCollection parameters)
        {
            return "";
        }

        /// <summary>
        /// Disconnects the device through the module's SDK object and does no null check of its
        /// own. The string overload below confirms the slot exists before calling it.
        /// </summary>
        public void releaseCOMObj(uint DID, string moduletype)
        {

            esiis(moduletype).Device_Disconnect(DID);

        }

        // The cleanup of a failed call: only a device of an initialised module type, by a numeric id
        public void releaseCOMObj(string DID, string moduletype)
        {
            uint deviceID;
            // TryParse rejects null, empty, negative or too-large text, such as "-1" or
            // "4294967296", and then no disconnect is attempted.
            if (UInt32.TryParse(DID, out deviceID) && esiis(moduletype) != null)
                releaseCOMObj(deviceID, moduletype);
        }

        /// <summary>
        /// A code of 0 returns details unchanged. Any other code adds a prefix: 3 with "x" gives
        /// "ERROR [3]: x". Every call in this class passes 0, so returned errors are the bare text
        /// each wrapper builds.
        /// </summary>
        private string ErrorMessage(int result, string details)
        {
            return (result == 0 ? "" : "ERROR [" + Convert.ToString(result) + "]: ") + details;
        }

    }
}
