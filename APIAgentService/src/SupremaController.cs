/*
 * Passes name–value requests to one of two device SDK wrappers. Each public method reads the
 * moduletype key, gets the matching wrapper through esiis, and forwards converted values to a
 * same-named member bound at run time. Most device methods first call SearchDevice_ByIP3, then run
 * their operation, then end with releaseCOMObj, which calls Device_Disconnect with a numeric id.
 * Failures come back as error strings rather than exceptions, and the shared result field holds
 * each outcome. A module's wrapper exists only once Initialise_BSSDK has succeeded for its
 * moduletype, which the constructor attempts once.
 */
using System;
using System.ServiceProcess;
using System.Collections.Specialized;


//API libraries
using ElbeTra;
using EvreRio;
using System.Collections.Concurrent;
using System.Data.SqlClient;

namespace APIAgentService
{	
	public class SupremaController
	{
		/// <summary>
		/// Shared by every method of the instance. Each call overwrites it, and SearchDevice_ByIP3,
		/// which most methods run first, writes it before the main call replaces it.
		/// </summary>
		public string result;
		/// <summary>
		/// Slot 1 holds the wrapper for moduletype SUPREMA and slot 2 the one for SUPREMA_SDK2;
		/// slot 0 is never used. A null slot means the module was not created or its creation
		/// failed.
		/// </summary>
		public object[] esiisArray = new object[3];
		/// <summary>
		/// Creates only the wrapper named by parameters["moduletype"]. The error string
		/// Initialise_BSSDK may return is discarded, so a failed start leaves the slot null until
		/// Initialise_BSSDK is called again.
		/// </summary>
		public SupremaController(NameValueCollection parameters)
		{
			esiisArray[1] = null;
			esiisArray[2] = null;

			Initialise_BSSDK(parameters);

		}
		/// <summary>
		/// Maps a module type to its slot; any other value, null included, gives null. Because the
		/// result is dynamic, members called on it bind at run time, so a null wrapper, a missing
		/// member or unmatched argument types throw inside the caller's try block, which turns the
		/// exception into an error string.
		/// </summary>
		private dynamic esiis(string moduletype) {
			if (moduletype == "SUPREMA") {
				return esiisArray[1];
			} else if (moduletype == "SUPREMA_SDK2") {
				return esiisArray[2];
			}
			return null;
		}
		public string Initialise_BSSDK(NameValueCollection parameters)
		{
			try
			{
				// Each branch runs only while its slot is empty, so calling again for a module
				// that already exists does nothing and returns the empty string.
				if (esiisArray[1] == null && parameters["moduletype"] == "SUPREMA")
				{
					esiisArray[1] = new ElbeTra.BioStarScanners();
					((ElbeTra.BioStarScanners)esiisArray[1]).Initialise_BSSDK();
					Console.WriteLine("COM Object SDK1 is created.");
				}
				if (esiisArray[2] == null && parameters["moduletype"] == "SUPREMA_SDK2")
				{
					esiisArray[2] = new EvreRio.BioStarScannersV2();
					((EvreRio.BioStarScannersV2)esiisArray[2]).Initialise_BSSDK();
					Console.WriteLine("COM Object SDK2 is created.");
				}
			}
			catch (Exception e) {
				// Dropping the wrapper whose Initialise_BSSDK threw stops esiis from handing it
				// out. Any moduletype other than SUPREMA maps to slot 2 here.
				esiisArray[parameters["moduletype"] == "SUPREMA" ? 1 : 2] = null;   // initialised again at the next call
				return ErrorMessage(0, "ERROR Initialise_BSSDK EXCEPTION:" + e.Message);
			}

			return "";
		}

		/// <summary>
		/// Calls the wrapper's SearchDevice_ByIP2 with ip, port, DID and setFocus, then disconnects
		/// that DID at once, so no connection stays open for later calls. A missing setFocus
		/// converts to false.
		/// </summary>
		public string SearchDevice_ByIP2(NameValueCollection parameters)
		{
			try {
				
				result = esiis(parameters["moduletype"]).SearchDevice_ByIP2(
					parameters["ip"],
					Convert.ToInt32(parameters["port"]),
					Convert.ToUInt32(parameters["DID"]),
					Convert.ToBoolean(parameters["setFocus"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);

			} catch (Exception e) {
				// Runs before the error is returned, so a connection opened before the failure is
				// closed.
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR SearchDevice_ByIP2 EXCEPTION:" + e.Message);
			}

			return result;
		}
		/// <summary>
		/// Serves as the connect step for most methods below. It targets master_deviceID when that
		/// converts above zero, otherwise DID; for example, master 7 with DID 3 uses 7, and a
		/// missing master_deviceID converts to 0 so DID is used. It does not disconnect on success,
		/// leaving the connection for the caller's next call. Callers ignore its return value.
		/// </summary>
		public string SearchDevice_ByIP3(NameValueCollection parameters)
		{
			try
			{

				result = esiis(parameters["moduletype"]).SearchDevice_ByIP2(
					parameters["ip"],
					Convert.ToInt32(parameters["port"]),
					Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? Convert.ToUInt32(parameters["master_deviceID"]) : Convert.ToUInt32(parameters["DID"]),
					Convert.ToBoolean(parameters["setFocus"])
				);

			}
			catch (Exception e)
			{
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR SearchDevice_ByIP3 EXCEPTION: " + e.Message);
			}

			return result;
		}

		/// <summary>
		/// Passes both DID and master_deviceID to the wrapper, and afterwards disconnects
		/// master_deviceID rather than DID.
		/// </summary>
		public string SearchDevice_ByIP2_Slave(NameValueCollection parameters)
		{
			try {
			result = esiis(parameters["moduletype"]).SearchDevice_ByIP2_Slave(
				  parameters["ip"],
				  Convert.ToInt32(parameters["port"]),
				  Convert.ToUInt32(parameters["DID"]),
				  Convert.ToBoolean(parameters["setFocus"]),
				  Convert.ToUInt32(parameters["master_deviceID"])
			  );
				releaseCOMObj(Convert.ToUInt32(parameters["master_deviceID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["master_deviceID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR SearchDevice_ByIP2_Slave EXCEPTION:" + e.Message);
			}
			
			return result;
		}
		/// <summary>
		/// Same shape as SearchDevice_ByIP2 but calls the wrapper's master search; DID is
		/// disconnected afterwards on both paths.
		/// </summary>
		public string SearchDevice_ByIP2_Master(NameValueCollection parameters)
		{
			try
			{
				result = esiis(parameters["moduletype"]).SearchDevice_ByIP2_Master(
				  parameters["ip"],
				  Convert.ToInt32(parameters["port"]),
				  Convert.ToUInt32(parameters["DID"]),
				  Convert.ToBoolean(parameters["setFocus"])
			  );
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			}
			catch (Exception e)
			{
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR SearchDevice_ByIP2_Master EXCEPTION:" + e.Message);
			}

			return result;
		}
		
		/// <summary>
		/// Pauses the thread one second, connects through SearchDevice_ByIP3, then calls
		/// searchSlave for DID. A missing returnDevicesList converts to false.
		/// </summary>
		public string searchSlave(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).searchSlave(
				  Convert.ToUInt32(parameters["DID"]),
				  Convert.ToBoolean(parameters["returnDevicesList"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR searchSlave EXCEPTION:" + e.Message);
			}
				
			return result;
		}
		
		/// <summary>
		/// Neither connects nor disconnects. result is set to empty first and the wrapper's return
		/// value is not kept, so success yields the empty string.
		/// </summary>
		public string initSlaveList(NameValueCollection parameters)
		{
			result = "";
			try {
				esiis(parameters["moduletype"]).initSlaveList();
			} catch (Exception e) {
				return ErrorMessage(0, "ERROR initSlaveList EXCEPTION:" + e.Message);
			}
			
			return result;
		}
		/// <summary>
		/// Connects via SearchDevice_ByIP3, queries slaveId, then releases master_deviceID; a
		/// missing master_deviceID converts to 0, which is what Device_Disconnect then receives.
		/// </summary>
		public string slaveIsConnected(NameValueCollection parameters)
		{
			 SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).slaveIsConnected(
				  Convert.ToUInt32(parameters["slaveId"])
			  );
			releaseCOMObj(Convert.ToUInt32(parameters["master_deviceID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["master_deviceID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR slaveIsConnected EXCEPTION:" + e.Message);
			}
			
			return result;
		}

		/// <summary>
		/// Common pattern: connect with SearchDevice_ByIP3, call the wrapper with DID, disconnect
		/// DID, and on any exception disconnect where the id parses, then return the message.
		/// </summary>
		public string Device_ReadFinger(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_ReadFinger(
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_ReadFinger EXCEPTION: " + e.Message);
			}
				
			return result;
		}

		public string Device_ReadCard(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_ReadCard(
				  Convert.ToUInt32(parameters["DID"])
			  );
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_ReadCard EXCEPTION: " + e.Message);
			}
		

			return result;
		}

		public string Device_ReadFace(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);
			
			try {
				result = esiis(parameters["moduletype"]).Device_ReadFace(
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_ReadFace EXCEPTION: " + e.Message);
			}
			
			return result;
		}
		public string Collect_All_AG(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			// Writes into the caller's own collection, so setFocus stays "true" for the caller
			// after this method returns.
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);
			


				try {
				result = esiis(parameters["moduletype"]).Collect_All_AG(
				  Convert.ToUInt32(parameters["DID"])
				);
					releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
				} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Collect_All_AG EXCEPTION: " + e.Message);
				}
				
			
			return result;
		}
		
		/// <summary>
		/// Same flow as Collect_All_AG, but calls the wrapper's Collect_All_TS.
		/// </summary>
		public string Collect_All_TS(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);


				try {
				result = esiis(parameters["moduletype"]).Collect_All_TS(
				  Convert.ToUInt32(parameters["DID"])
				); 
					releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
				} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Collect_All_TS EXCEPTION: " + e.Message);
				}
				
			
			return result;
		}
	

		/// <summary>
		/// Sleeps one second and connects without touching setFocus, so the caller's value is used,
		/// or false when it is missing.
		/// </summary>
		public string Device_Count_Elements(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			SearchDevice_ByIP3(parameters);

				try {
				result = esiis(parameters["moduletype"]).Device_Count_Elements(
				  Convert.ToUInt32(parameters["DID"])
				);
					releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_Count_Elements EXCEPTION: " + e.Message);
				}
				
			
			return result;
		}
	

		/// <summary>
		/// Removes user_id from DID after a forced-focus connect. A missing user_id converts to 0,
		/// while non-numeric text throws FormatException into the catch below.
		/// </summary>
		public string User_Clear(NameValueCollection parameters)
		{
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).User_Clear(
				  Convert.ToUInt32(parameters["DID"]),
				  Convert.ToUInt32(parameters["user_id"])
				);

				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR User_Clear EXCEPTION: " + e.Message);
			}
				
			return result;
		}
	

		/// <summary>
		/// Passes the value of key i first and DID second.
		/// </summary>
		public string Device_ClearAll_Logs(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

				try {
				result = esiis(parameters["moduletype"]).Device_ClearAll_Logs(
				  Convert.ToUInt32(parameters["i"]),
				  Convert.ToUInt32(parameters["DID"])
				);
					releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_ClearAll_Logs EXCEPTION: " + e.Message);
				}

				return result;
		}

		public string AllDevices_AddTemplate(NameValueCollection parameters)
		{
			// DID is overwritten with deviceslist so the connect and release steps address it.
			// SUPREMA_SDK2 skips the SearchDevice_ByIP3 connect, but still reaches the release
			// after the wrapper call.
			parameters["DID"] = parameters["deviceslist"];
			parameters["setFocus"] = "true";

			if (parameters["moduletype"] != "SUPREMA_SDK2")
			{
				SearchDevice_ByIP3(parameters);
			}
			
			try {
				// Twenty values go to the wrapper in this order. Missing numeric keys convert to
				// 0, while non-numeric or out-of-range text throws before the wrapper is reached.
				result = esiis(parameters["moduletype"]).AllDevices_AddTemplate(
				  parameters["deviceslist"],
				  parameters["stemplateData1"],
				  parameters["stemplateData2"],
				  Convert.ToUInt32(parameters["userID"]),
				  parameters["userName"],
				  parameters["userPwd"],
				  Convert.ToInt32(parameters["fingerprints"]),
				  Convert.ToInt32(parameters["fc1"]),
				  Convert.ToInt32(parameters["fc2"]),
				  Convert.ToInt32(parameters["adminLevel"]),
				  Convert.ToInt32(parameters["securityLevel"]),
				  parameters["sd"],
				  parameters["ed"],
				  Convert.ToByte(parameters["duress1"]),
				  Convert.ToByte(parameters["duress2"]),
				  Convert.ToUInt16(parameters["authMode"]),
				  parameters["accessGroup"],
				  Convert.ToByte(parameters["cardType"]),
				  parameters["cardID"],
				  parameters["cardCustom"]
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR AllDevices_AddTemplate EXCEPTION: " + e.Message);
			}
				
			return result;
		}
	
	
		/// <summary>
		/// Unlike AllDevices_AddTemplate, it connects for both module types.
		/// </summary>
		public string AllDevices_AddFaceTemplate(NameValueCollection parameters)
		{
			parameters["DID"] = parameters["deviceslist"];
			parameters["setFocus"] = "true";

			SearchDevice_ByIP3(parameters);
			
			try {
				// Sends five header, image and template triples as strings, so missing ones arrive
				// as null; hasfaces and countfaces are converted to unsigned integers.
				result = esiis(parameters["moduletype"]).AllDevices_AddFaceTemplate(
				  parameters["deviceslist"],
				  Convert.ToUInt32(parameters["hasfaces"]),
				  Convert.ToUInt32(parameters["countfaces"]),
				  parameters["header1"],
				  parameters["image1"],
				  parameters["template1"],
				  parameters["header2"],
				  parameters["image2"],
				  parameters["template2"],
				  parameters["header3"],
				  parameters["image3"],
				  parameters["template3"],
				  parameters["header4"],
				  parameters["image4"],
				  parameters["template4"],
				  parameters["header5"],
				  parameters["image5"],
				  parameters["template5"],
				  Convert.ToUInt32(parameters["userID"]),
				  parameters["userName"],
				  parameters["userPwd"],
				  Convert.ToInt32(parameters["adminLevel"]),
				  Convert.ToInt32(parameters["securityLevel"]),
				  parameters["startDate"],
				  parameters["expiryDate"],
				  Convert.ToUInt16(parameters["authMode"]),
				  parameters["accessGroup"],
				  Convert.ToByte(parameters["cardType"]),
				  parameters["cardID"],
				  parameters["cardCustom"]
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR AllDevices_AddFaceTemplate EXCEPTION: " + e.Message);
			}
				
			return result;
		}

		/// <summary>
		/// Waits one second, copies deviceslist into DID, then connects. The Upload call converts
		/// DID to one unsigned integer, so any other text there ends in the catch.
		/// </summary>
		public string Upload(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			parameters["DID"] = parameters["deviceslist"];
			parameters["setFocus"] = "true";

			SearchDevice_ByIP3(parameters);
			

			try {
				result = esiis(parameters["moduletype"]).Upload(
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
				} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Upload EXCEPTION: " + e.Message);
				}
				
			
			return result;
		}
		public string Device_Add_AG_TS(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			// Taking DID from deviceID makes SearchDevice_ByIP3 and the fallback release address
			// the same device.
			parameters["DID"] = parameters["deviceID"];
			parameters["setFocus"] = "true";

			SearchDevice_ByIP3(parameters);
			
			try {
				// The SDK2 wrapper gets five more values: relayActive, the two exit-button
				// strings, auto_lock_timeout and a trailing empty string. SUPREMA gets only the
				// first six.
				if (parameters["moduletype"] == "SUPREMA_SDK2")
				result = esiis(parameters["moduletype"]).Device_Add_AG_TS(Convert.ToInt32(parameters["ts_id"]), Convert.ToInt32(parameters["g_id"]), Convert.ToUInt32(parameters["deviceID"]), parameters["groupName"], parameters["tsName"], parameters["tsDetails"], Convert.ToUInt32(parameters["relayActive"]), parameters["exit_button"], parameters["exit_button_switch"], Convert.ToUInt32(parameters["auto_lock_timeout"]), "");
				else
				result = esiis(parameters["moduletype"]).Device_Add_AG_TS(
				  Convert.ToInt32(parameters["ts_id"]),
				  Convert.ToInt32(parameters["g_id"]),
				  Convert.ToUInt32(parameters["deviceID"]),
				  parameters["groupName"],
				  parameters["tsName"],
				  parameters["tsDetails"]
				);
				// Releases the device SearchDevice_ByIP3 connected to, choosing master_deviceID
				// over DID by the same above-zero test.
				releaseCOMObj(Convert.ToUInt32(parameters["master_deviceID"])>0 ? Convert.ToUInt32(parameters["master_deviceID"]): Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? parameters["master_deviceID"] : parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_Add_AG_TS EXCEPTION: " + e.Message);
			}
				
			
			return result;
		}
		/// <summary>
		/// Clears DID after a forced-focus connect, with the usual release on both paths.
		/// </summary>
		public string Device_Clear(NameValueCollection parameters)
		{
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_Clear(
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_Clear EXCEPTION: " + e.Message);
			
			}
				
			
			return result;
		}
	

		public string Device_ReadTime(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_ReadTime(
				  Convert.ToUInt32(parameters["DID"])
				);
				// As in Device_Add_AG_TS, disconnects master_deviceID when it converts above zero,
				// otherwise DID.
				releaseCOMObj(Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? Convert.ToUInt32(parameters["master_deviceID"]) : Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(Convert.ToUInt32(parameters["master_deviceID"]) > 0 ? parameters["master_deviceID"] : parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_ReadTime EXCEPTION: " + e.Message);
			}
											 

			return result;
		}

		//////////////////////////////////////////////////////////////////
		

		public string Device_GetAll_AccessGroups(NameValueCollection parameters)
		{
			// Only idx is sent to the wrapper and logged to the console; DID is still used for
			// connecting and releasing.
			System.Threading.Thread.Sleep(1000);
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_GetAll_AccessGroups(
				  Convert.ToInt32(parameters["idx"])
				);
				Console.WriteLine("IDX: " + parameters["idx"]);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_GetAll_AccessGroups EXCEPTION: " + e.Message);
			}
			
			return result;
		}
	

		/// <summary>
		/// Same flow as Device_GetAll_AccessGroups, but for time schedules and without the console
		/// log.
		/// </summary>
		public string Device_GetAll_TimeSchedules(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_GetAll_TimeSchedules(
				  Convert.ToInt32(parameters["idx"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_GetAll_TimeSchedules EXCEPTION: " + e.Message);
			}
			
			return result;
		}
			

		
		

		public string Device_GetIndex(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				// ToString turns whatever the wrapper returns into text; a null return throws here
				// and reaches the catch.
				result = esiis(parameters["moduletype"]).Device_GetIndex(
				  Convert.ToUInt32(parameters["DID"])
				).ToString();
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
			releaseCOMObj(parameters["DID"], parameters["moduletype"]);
			return ErrorMessage(0, "ERROR Device_GetIndex EXCEPTION: " + e.Message); 
			}
			
			return result;
		}

		public string Device_ReadLogs(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				// Asks for the count first and discards it, then reads logs with the same n and
				// DID over the same connection.
				esiis(parameters["moduletype"]).Device_CountLogs(
					Convert.ToUInt32(parameters["n"]),
					Convert.ToUInt32(parameters["DID"]));

				result = esiis(parameters["moduletype"]).Device_ReadLogs(
					Convert.ToUInt32(parameters["n"]),
					Convert.ToUInt32(parameters["DID"])
				);


				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			
		} catch (Exception e) {
			releaseCOMObj(parameters["DID"], parameters["moduletype"]);
			return ErrorMessage(0, "ERROR Device_ReadLogs EXCEPTION: " + e.Message);
			}
				
			return result;
		}

		/// <summary>
		/// Returns the wrapper's count for n and DID; Device_ReadLogs makes the same call before
		/// reading.
		/// </summary>
		public string Device_CountLogs(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).Device_CountLogs(
				  Convert.ToUInt32(parameters["n"]),
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) { releaseCOMObj(parameters["DID"], parameters["moduletype"]); return ErrorMessage(0, "ERROR Device_CountLogs EXCEPTION: " + e.Message); }

			return result;
		}

		/// <summary>
		/// Neither connects nor disconnects; only moduletype is read from the request.
		/// </summary>
		public string SearchDevice_InLAN(NameValueCollection parameters)
		{

			try {
				result = esiis(parameters["moduletype"]).SearchDevice_InLAN();
			} catch (Exception e) { return ErrorMessage(0, "ERROR SearchDevice_InLAN EXCEPTION: " + e.Message); }

			return result;
		}
				
		

		public string Device_OpenDoor(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);

			try {
				// The branches differ only in converting doorIndex to UInt32 for SDK2 and Int32
				// otherwise; the dynamic call binds to each wrapper using these runtime argument
				// types.
				if (parameters["moduletype"] == "SUPREMA_SDK2")
				result = esiis(parameters["moduletype"]).Device_OpenDoor(
				  Convert.ToUInt32(parameters["DID"]),
				  Convert.ToUInt32(parameters["doorIndex"]),
				  Convert.ToBoolean(parameters["onoff"])
				);
				else
				result = esiis(parameters["moduletype"]).Device_OpenDoor(Convert.ToUInt32(parameters["DID"]), Convert.ToInt32(parameters["doorIndex"]), Convert.ToBoolean(parameters["onoff"]));
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_OpenDoor EXCEPTION: " + e.Message); 
				}
				
			
			return result;
		}

		

		/// <summary>
		/// Waits one second and forces setFocus before the GetAuthConfigOperators call for DID.
		/// </summary>
		public string GetAuthConfigOperators(NameValueCollection parameters)
		{
			System.Threading.Thread.Sleep(1000);
			parameters["setFocus"] = "true";
			SearchDevice_ByIP3(parameters);

			try {
				result = esiis(parameters["moduletype"]).GetAuthConfigOperators(
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR GetAuthConfigOperators EXCEPTION: " + e.Message); 
				}
			
			return result;
		}

		//////////////////////////////////////////////////////////////////

		public string Sleep2(NameValueCollection parameters)
		{
			// Ignores its parameters and returns the empty string at once.
			return "";
		}

		public string CloseInternalUDP(NameValueCollection parameters)
		{
			// A local is used rather than the shared result field, and no connection is opened
			// first.
			string closeResult;
			try {
				closeResult = esiis(parameters["moduletype"]).CloseInternalUDP();
			} catch (Exception e) {
				return ErrorMessage(0, "ERROR CloseInternalUDP EXCEPTION: " + e.Message);
			} 
			
			
			return closeResult;
		}
		/// <summary>
		/// Passes n and DID after the usual connect, then disconnects DID.
		/// </summary>
		public string Device_GetIPInfo(NameValueCollection parameters)
		{
			SearchDevice_ByIP3(parameters);
			try {
				result = esiis(parameters["moduletype"]).Device_GetIPInfo(
				  Convert.ToUInt32(parameters["n"]),
				  Convert.ToUInt32(parameters["DID"])
				);
				releaseCOMObj(Convert.ToUInt32(parameters["DID"]), parameters["moduletype"]);
			} catch (Exception e) {
				releaseCOMObj(parameters["DID"], parameters["moduletype"]);
				return ErrorMessage(0, "ERROR Device_GetIPInfo EXCEPTION: " + e.Message);
			}
			
			return result;
		}

		public void releaseCOMObj(UInt32 DID, string moduletype)
		{
			// No null check: if the module was never created, this call throws, and it is handled
			// only when it runs inside a caller's try block.
			esiis(moduletype).Device_Disconnect(DID);
		}

		// The cleanup of a failed call: only a device of an initialised module type, by a numeric id
		public void releaseCOMObj(string DID, string moduletype)
		{
			uint deviceID;
			// For example, "12" disconnects device 12, while null, "abc" or "-1" are skipped
			// because parsing into uint fails.
			if (UInt32.TryParse(DID, out deviceID) && esiis(moduletype) != null)
				releaseCOMObj(deviceID, moduletype);
		}

		private string ErrorMessage(int result, string details) {
			// A zero code adds no prefix, and every call here passes 0, so callers get the bare
			// details text; code 5 with "x" would give "ERROR [5]: x".
			return ((result == 0) ? "" : "ERROR [" + Convert.ToString(result) + "]: ") + details;
		}
	}
	}
