/*
 * Builds and sends device SDK requests through the API class against the shared sdkContext, and
 * reports each outcome as a string that is empty on success or carries an error text, mostly
 * formed by ErrorMessage. The operations cover unlocking a device, reading and writing the REST
 * URL in the extended IP config, setting the card reader config from the device's card model, and
 * writing fingerprint or face smart cards. Smart card writing assembles the whole card structure
 * (PIN hash, templates, card ID, access groups, validity window) and computes its CRCs before
 * sending it. It reads and fills the devicesInfo cache of device info. Slave discovery records
 * slave-to-master pairs in m_slave_master, which initSlaveList resets and slaveIsConnected reads.
 * Operator levels are managed through the extended auth config first, with the classic auth config
 * as fallback.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;


namespace EvreRio
{
    public sealed partial class BioStarScannersV2 : IObjectSafety    {

        public string Device_Enable(UInt32 deviceID)
        {
            // Only the returned message of the connect helper is checked; a non-empty string means
            // the connection could not be made.
            Int32 resultConn = -1;
            string resultStr = Device_ConnectIfNecessary(deviceID, out resultConn);
            // A connection failure is returned as the helper's text with a fixed prefix, and the
            // unlock call is not attempted.
            if (resultStr != "") { return "Device_Disable::" + resultStr; }
            // Unlocking is the SDK call that puts the device back into normal operation; its
            // result code is turned into text by ErrorMessage.
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_UnlockDevice(sdkContext, deviceID);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                // Non-success codes are never zero here, so the message carries the "ERROR [code]:
                // " prefix, e.g. code -1 gives "ERROR [-1]: Cannot enable device".
                return ErrorMessage((int)result, "Cannot enable device");
            }
            else
            {
                return "";
            }
        }
     
        public string FirmwareUpdate(UInt32 dev_id, string filePath)
        {
            return "";
        }
        
        public UInt32 GetNrOfDevices()
        {
            // Returns the stored device count as is; nothing is queried from the SDK here.
            return m_NumOfDevice;
        }

        public string GetIpConfigExt(UInt32 deviceID)
        {
            BS2IpConfigExt configExt;

            // The SDK call runs outside the try, so only the status check and decoding below are
            // guarded.
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetIPConfigExt(sdkContext, deviceID, out configExt);

            try
            {
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return ErrorMessage((int)result, "Got error on BS2_GetIPConfigExt.");
                }

                // The URL field is a fixed byte array; decoding it as UTF-8 and trimming trailing
                // NULs drops the unused padding, so an unset field comes back as an empty string.
                return Encoding.UTF8.GetString(configExt.restAPIUrl).TrimEnd('\0');
            }
            catch (Exception e) { return e.ToString(); }

        }
        public string SetIpConfigExt(UInt32 deviceID, string url)
        {
            BS2IpConfigExt configExt;
            // Reads the current extended config first so that every field other than the URL is
            // sent back unchanged by the set call below.
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetIPConfigExt(sdkContext, deviceID, out configExt);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_GetIPConfigExt.");
            }

            byte[] bytes = Encoding.UTF8.GetBytes(url);
            // The first 256 bytes are zeroed before copying, so a shorter new URL leaves no tail
            // of the previous one; the copied text ends where the zero padding starts.
            Array.Clear(configExt.restAPIUrl, 0, 256);
            // A URL whose UTF-8 form is longer than the field makes Array.Copy throw, and that
            // exception is not caught in this method.
            Array.Copy(bytes, configExt.restAPIUrl, bytes.Length);

            result = (BS2ErrorCode)API.BS2_SetIPConfigExt(sdkContext, deviceID, ref configExt);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_SetIPConfigExt.");
            }

            return "";
        }


        public string SetCardConfig(UInt32 deviceID)
        {
            BS2FactoryConfig factoryConfig;
            // The factory config supplies the model name, which is the only input used to choose
            // the card layout below.
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetFactoryConfig(sdkContext, deviceID, out factoryConfig);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_GetFactoryConfig.");
            }
            UInt16 cardModel = 0;
            string modelName = Encoding.UTF8.GetString(factoryConfig.modelName).TrimEnd('\0');
            // The SDK expects a native ANSI string, so the name is copied to unmanaged memory for
            // the model lookup.
            IntPtr modelNamePtr = Marshal.StringToHGlobalAnsi(modelName);

            result = (BS2ErrorCode)API.BS2_GetCardModel(modelNamePtr, out cardModel);
            // The unmanaged copy is freed right after the call and before the status check, so it
            // is released on both the success and the failure path.
            Marshal.FreeHGlobal(modelNamePtr);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_GetCardModel.");
            }

            // Byte order and Wiegand use are set to 0 for every model; only the three models
            // listed in the switch get further fields, and any other model is sent with the
            // remaining fields as allocated.
            BS2CardConfig config = Util.AllocateStructure<BS2CardConfig>();
            config.byteOrder = 0;
            config.useWiegandFormat = 0;
            BS2CardModelEnum cardModelEnum = (BS2CardModelEnum)cardModel;
            switch (cardModelEnum)
            {
                case BS2CardModelEnum.OMPW:
                case BS2CardModelEnum.ODPW:
                case BS2CardModelEnum.OIPW:
                    config.formatID = 0;
                    config.dataType = 0;
                    config.useSecondaryKey = 0;

                    // The first two models share the MIFARE and DESFire settings, while the third
                    // model uses the iClass block instead.
                    if ((cardModelEnum == BS2CardModelEnum.OMPW) || (cardModelEnum == BS2CardModelEnum.ODPW))
                    {
                        // MIFARE data starts at block 4; both MIFARE keys, the DESFire application
                        // ID and both DESFire keys are filled with 0xFF, with file 1 and
                        // encryption type 0.
                        config.mifare.startBlockIndex = 4;
                        enterSmartcardKey(config.mifare.primaryKey);
                        enterSmartcardKey(config.mifare.secondaryKey);
                        enterSmartcardKey(config.desfire.appID);
                        config.desfire.fileID = 1;
                        config.desfire.encryptionType = 0;
                        enterSmartcardKey(config.desfire.primaryKey);
                        enterSmartcardKey(config.desfire.secondaryKey);
                    }
                    else
                    {
                        // The iClass layout starts at block 13, with both iClass keys filled with
                        // 0xFF.
                        config.iclass.startBlockIndex = 13;
                        enterSmartcardKey(config.iclass.primaryKey);
                        enterSmartcardKey(config.iclass.secondaryKey);
                    }
                    break;
                default:
                    break;
            }

            // The whole config structure is passed by reference, so the SDK receives the fields
            // set above in one call.
            result = (BS2ErrorCode)API.BS2_SetCardConfig(sdkContext, deviceID, ref config);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_SetCardConfig.");
            }
            
            return "";
        }
        /// <summary>
        /// Fills every byte of the given array with 0xFF in place; because arrays are reference
        /// types, the change lands directly in the structure field that was passed.
        /// </summary>
        private void enterSmartcardKey(byte[] dst)
        {
            for (int i = 0 ; i < dst.Length; i++) {  dst[i] = 0xff; }
        }

        public string WriteSmartCard(UInt32 deviceID, string userID, string stemplateData1, string stemplateData2, byte duress1, byte duress2, int numberOfTemplates, string sd, string ed, string accessGroup, string pinCodeStr, int useFaceTemplate)
        {
            // A value of exactly 1 selects the face path; any other value writes fingerprint
            // templates, and the duress flags and template count are only used on that path.
            if (useFaceTemplate == 1)
            {
                return WriteSmartCardFaceTemplates(deviceID, userID, stemplateData1, stemplateData2, sd, ed, accessGroup, pinCodeStr);
            }

            return WriteSmartCardFingerTemplates(deviceID, userID, stemplateData1, stemplateData2, duress1, duress2, numberOfTemplates, sd, ed, accessGroup, pinCodeStr);
        }

        public string WriteSmartCardFingerTemplates(UInt32 deviceID, string userID, string stemplateData1, string stemplateData2, byte duress1, byte duress2, int numberOfTemplates, string sd, string ed, string accessGroup, string pinCodeStr)
        {

            BS2SimpleDeviceInfo info;
            BS2SmartCardData smartCard = Util.AllocateStructure<BS2SmartCardData>();
            // Device info is cached per device ID: the first call queries the SDK and stores the
            // result, and later calls reuse the stored entry without querying again.
            if (devicesInfo.ContainsKey(deviceID)) { info = devicesInfo[deviceID]; }
            else
            {
                try
                {
                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceID, out info);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return ErrorMessage((int)result, "Can't get device information.");
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are reported with code 0, so ErrorMessage returns only the
                    // details without the "ERROR [" prefix.
                    return ErrorMessage(0, "BS2_GetDeviceInfo:" + e.ToString());
                }
                devicesInfo.Add(deviceID, info);
            }
            // The card type is fixed at 3, which is also the value that enables the access-on-card
            // block further down.
            smartCard.header.cardType = 3;
            // A PIN is stored only when the device reports PIN support and a non-empty PIN text is
            // given; otherwise the pin field keeps whatever the allocation put there.
            if (Convert.ToBoolean(info.pinSupported) && pinCodeStr != "")
            {
                // BS2_MakePinCode writes a hash of BS2_PIN_HASH_SIZE bytes into this unmanaged
                // buffer, which is then copied into the card's pin field.
                IntPtr pinCode = Marshal.AllocHGlobal(BS2Environment.BS2_PIN_HASH_SIZE);
                IntPtr pinPtr = Marshal.StringToHGlobalAnsi(pinCodeStr);
                BS2ErrorCode resultPin = (BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pinPtr, pinCode);
                if (resultPin != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    // Both unmanaged buffers are freed before returning on failure, the same way
                    // they are freed after the copy on success.
                    Marshal.FreeHGlobal(pinCode);
                    Marshal.FreeHGlobal(pinPtr);
                    return ErrorMessage((int)resultPin, "Got error on BS2_MakePinCode.");
                }
                Marshal.Copy(pinCode, smartCard.credentials.pin, 0, BS2Environment.BS2_PIN_HASH_SIZE);
                Marshal.FreeHGlobal(pinCode);
                Marshal.FreeHGlobal(pinPtr);  
            }
            // The byte cast keeps only the low 8 bits of the count, e.g. 258 becomes 2; devices
            // without fingerprint support always get 0 templates.
            if (Convert.ToBoolean(info.fingerSupported)) { smartCard.header.numOfTemplate = (byte)numberOfTemplates; }
            else { smartCard.header.numOfTemplate = 0; }

            // Clears the 1536-byte template area so that slots not filled below stay zero on the
            // card.
            Array.Clear(smartCard.credentials.templateData, 0, 1536);
                if (smartCard.header.numOfTemplate > 0)
                {
                    // Each template occupies a 300-byte slot, so template i is placed at byte
                    // offset i * 300, e.g. the second template starts at 300.
                    smartCard.header.templateSize = 300;
                    BS2Fingerprint fp = Util.AllocateStructure<BS2Fingerprint>();
                    fp.index = 0;
                    for (byte i = 0; i < smartCard.header.numOfTemplate; i++)
                    {
                        // Slot 0 takes the first template string and every later slot takes the
                        // second one.
                        string sTemplateData = i == 0 ? stemplateData1 : stemplateData2;
                        byte[] template = new byte[TEMPLATE_SIZE];
                        // Invalid Base64 text makes Convert.FromBase64String throw, and the
                        // exception is not caught in this method.
                        byte[] templateData = Convert.FromBase64String(sTemplateData);
                        // Decoded data longer than TEMPLATE_SIZE is cut off, and shorter data is
                        // padded with zeros because the new array starts zeroed.
                        Int64 dataLength = templateData.Length > TEMPLATE_SIZE ? TEMPLATE_SIZE : templateData.Length;
                        for (int j = 0; j < dataLength; ++j) { template[j] = templateData[j]; }
                        Array.Copy(template, 0, smartCard.credentials.templateData, i * smartCard.header.templateSize, smartCard.header.templateSize);
                }
                    // The duress mask is 1 when either of the two duress flags equals 1, otherwise
                    // 0.
                    smartCard.header.duressMask = (duress1 == 1) || (duress2 == 1) ? (byte)1 : (byte)0;
            }
                else
                {
                    // With no templates the slot size is still set to 300 and the duress mask
                    // cleared.
                    smartCard.header.templateSize = 300;
                    smartCard.header.duressMask = 0;
                }
            
            smartCard.header.issueCount = 0;
            UInt64 cardID = 0;
            // The user ID text doubles as the card ID and must be a decimal number.
            string sCardId = userID;
            if (sCardId.Length > BS2Environment.BS2_CARD_DATA_SIZE){
                return ErrorMessage(0, "Card id should less than " + BS2Environment.BS2_CARD_DATA_SIZE + " chars.");
            }
            // TryParse rejects empty text, non-digit text and values beyond UInt64.MaxValue, and
            // zero is rejected as well.
            if (!UInt64.TryParse(sCardId, out cardID) || cardID == 0) { return ErrorMessage(0, "Invalid card ID."); } 
            // After the optional reverse the bytes are always least significant first, whatever
            // the machine's byte order.
            byte[] cardIDBytes = BitConverter.GetBytes(cardID);
            if (!BitConverter.IsLittleEndian) { Array.Reverse(cardIDBytes); }
            Array.Clear(smartCard.cardID, 0, BS2Environment.BS2_CARD_DATA_SIZE);
            // Writing byte i at index SIZE - i - 1 stores the number big-endian and right-aligned
            // in the field, e.g. 258 (0x0102) puts 0x02 in the last byte, 0x01 before it, and
            // zeros everywhere else.
            for (int i = 0; i < cardIDBytes.Length; i++) { smartCard.cardID[BS2Environment.BS2_CARD_DATA_SIZE - i - 1] = cardIDBytes[i]; }

			// cardType is set to 3 above, so this block runs on every call of this method.
			if (smartCard.header.cardType == 3)
            {
                Array.Clear(smartCard.accessOnData.accessGroupID, 0, 16);
                // An 8-character string is read as four two-digit hex group IDs; any other length
                // leaves all group IDs zero.
                if (accessGroup.Length == 8){
                    int ind = 0;
                    for (int i = 0; i < 4; i++){
				        string accessFrom16 = accessGroup[2*i].ToString() + accessGroup[2*i+1].ToString();
					    // A pair equal to "FF" is skipped and the rest are packed from index 0
					    // without gaps, e.g. "01FF0A03" gives 1, 10, 3; the comparison is
					    // case-sensitive, so "ff" is parsed as 255, and non-hex text makes
					    // Int32.Parse throw.
					    if (accessFrom16 != "FF"){
                            smartCard.accessOnData.accessGroupID[ind] = (UInt16)Int32.Parse(accessFrom16, System.Globalization.NumberStyles.HexNumber);
						    ind++;
					    }
                    }
                }

                DateTime dtS;
                    string[] s;
                DateTime dtE;
                    string[] e;
                // The format is chosen from the start date alone: without '/' both dates are read
                // as year-month-day, with '/' as day/month/year, so both inputs must share one
                // format.
                if (sd.IndexOf('/') == -1)
                    {
                        s = sd.Split('-');
                        e = ed.Split('-');
                    dtS = new DateTime(Convert.ToInt16(s[0]), Convert.ToInt16(s[1]), Convert.ToInt16(s[2]));
                    // The end date is moved to 23:59:59 so that the whole last day is included in
                    // the valid period.
                    dtE = new DateTime(Convert.ToInt16(e[0]), Convert.ToInt16(e[1]), Convert.ToInt16(e[2]), 23, 59, 59);
                }
                    else
                    {
                        s = sd.Split('/');
                        e = ed.Split('/');
                        dtS = new DateTime(Convert.ToInt16(s[2]), Convert.ToInt16(s[1]), Convert.ToInt16(s[0]));
                    dtE = new DateTime(Convert.ToInt16(e[2]), Convert.ToInt16(e[1]), Convert.ToInt16(e[0]), 23, 59, 59);
                }
				
                // Ticks are 100-nanosecond units, so dividing the difference by 10,000,000 gives
                // whole seconds since 1970-01-01 with no time zone conversion, e.g. 1970-01-02
                // gives 86400 and an end date of 1970-01-02 gives 172799; dates before 1970 make
                // Convert.ToUInt32 throw.
                smartCard.accessOnData.startTime = Convert.ToUInt32((dtS.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000);
                smartCard.accessOnData.endTime = Convert.ToUInt32((dtE.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000);

            }
            // The CRCs must be computed last, after every card field is set, since they cover the
            // card data as it will be written.
            BS2ErrorCode resultCrc = computeCRC(smartCard, out smartCard.header.hdrCRC, out smartCard.header.cardCRC);
            if (resultCrc != BS2ErrorCode.BS_SDK_SUCCESS){
                return ErrorMessage((int)resultCrc, "Can't compute CRC16.");
            }

            // The card structure is written by the reader of this device; an empty string is
            // returned only when the SDK reports success.
            BS2ErrorCode resultWrite = (BS2ErrorCode)API.BS2_WriteCard(sdkContext, deviceID, ref smartCard);
            if (resultWrite != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)resultWrite, "Got error on BS2_WriteCard.");
            }
            
            return "";
        }

        public string WriteSmartCardFaceTemplates(UInt32 deviceID, string userID, string stemplateData1, string stemplateData2, string sd, string ed, string accessGroup, string pinCodeStr)
        {

            BS2SimpleDeviceInfo info;
            BS2SmartCardData smartCard = Util.AllocateStructure<BS2SmartCardData>();
            if (devicesInfo.ContainsKey(deviceID)) { info = devicesInfo[deviceID]; }
            else
            {
                try
                {
                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, deviceID, out info);
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return ErrorMessage((int)result, "Can't get device information.");
                    }
                }
                catch (Exception e)
                {
                    return ErrorMessage(0, "BS2_GetDeviceInfo:" + e.ToString());
                }
                devicesInfo.Add(deviceID, info);
            }
            // Shares the device info cache, PIN hashing, card ID, access group and date handling
            // of the fingerprint path; only the template section differs.
            smartCard.header.cardType = 3;
            if (Convert.ToBoolean(info.pinSupported) && pinCodeStr != "")
            {
                IntPtr pinCode = Marshal.AllocHGlobal(BS2Environment.BS2_PIN_HASH_SIZE);
                IntPtr pinPtr = Marshal.StringToHGlobalAnsi(pinCodeStr);
                BS2ErrorCode resultPin = (BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pinPtr, pinCode);
                if (resultPin != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    Marshal.FreeHGlobal(pinCode);
                    Marshal.FreeHGlobal(pinPtr);
                    return ErrorMessage((int)resultPin, "Got error on BS2_MakePinCode.");
                }
                Marshal.Copy(pinCode, smartCard.credentials.pin, 0, BS2Environment.BS2_PIN_HASH_SIZE);
                Marshal.FreeHGlobal(pinCode);
                Marshal.FreeHGlobal(pinPtr);  
            }

            // The card carries no fingerprint templates and exactly one face template, so only the
            // first template string is used.
            smartCard.header.numOfTemplate = 0; 
            smartCard.header.numOfFaceTemplate = 1;  /* always face count 1 */

            // The first 552 bytes of the template area are cleared, matching the single 552-byte
            // face template slot.
            Array.Clear(smartCard.credentials.templateData, 0, 552);
                if (smartCard.header.numOfFaceTemplate > 0)
                {
                    smartCard.header.templateSize = 552;
                    for (byte i = 0; i < smartCard.header.numOfFaceTemplate; i++)
                    {
                        string sTemplateData = i == 0 ? stemplateData1 : stemplateData2;
                        byte[] template = new byte[552];
                        // Decoded face data longer than 552 bytes is cut off and shorter data is
                        // padded with zeros; invalid Base64 text throws and is not caught here.
                        byte[] templateData = Convert.FromBase64String(sTemplateData);
                        Int64 dataLength = templateData.Length > 552 ? 552 : templateData.Length;
                        for (int j = 0; j < dataLength; ++j) { template[j] = templateData[j]; }
                        Array.Copy(template, 0, smartCard.credentials.templateData, i * smartCard.header.templateSize, smartCard.header.templateSize);
                }
                
                }
                else
                {
                    smartCard.header.templateSize = 552;
                }
            
            smartCard.header.issueCount = 0;
            UInt64 cardID = 0;
            string sCardId = userID;
            if (sCardId.Length > BS2Environment.BS2_CARD_DATA_SIZE){
                return ErrorMessage(0, "Card id should less than " + BS2Environment.BS2_CARD_DATA_SIZE + " chars.");
            }
            // Same card ID rules as the fingerprint path: decimal digits only, not zero, and
            // within UInt64 range.
            if (!UInt64.TryParse(sCardId, out cardID) || cardID == 0) { return ErrorMessage(0, "Invalid card ID."); } 
            byte[] cardIDBytes = BitConverter.GetBytes(cardID);
            if (!BitConverter.IsLittleEndian) { Array.Reverse(cardIDBytes); }
            Array.Clear(smartCard.cardID, 0, BS2Environment.BS2_CARD_DATA_SIZE);
            // Stores the card ID big-endian and right-aligned, least significant byte in the last
            // position.
            for (int i = 0; i < cardIDBytes.Length; i++) { smartCard.cardID[BS2Environment.BS2_CARD_DATA_SIZE - i - 1] = cardIDBytes[i]; }

			if (smartCard.header.cardType == 3)
            {
                Array.Clear(smartCard.accessOnData.accessGroupID, 0, 16);
                if (accessGroup.Length == 8){
                    int ind = 0;
                    for (int i = 0; i < 4; i++){
				        // Same access group decoding as the fingerprint path: four hex pairs, "FF"
				        // pairs skipped, others packed from index 0.
				        string accessFrom16 = accessGroup[2*i].ToString() + accessGroup[2*i+1].ToString();
					    if (accessFrom16 != "FF"){
                            smartCard.accessOnData.accessGroupID[ind] = (UInt16)Int32.Parse(accessFrom16, System.Globalization.NumberStyles.HexNumber);
						    ind++;
					    }
                    }
                }

                DateTime dtS;
                    string[] s;
                DateTime dtE;
                    string[] e;
                // Dates without '/' are read as year-month-day and dates with '/' as
                // day/month/year, with the end date extended to 23:59:59.
                if (sd.IndexOf('/') == -1)
                    {
                        s = sd.Split('-');
                        e = ed.Split('-');
                    dtS = new DateTime(Convert.ToInt16(s[0]), Convert.ToInt16(s[1]), Convert.ToInt16(s[2]));
                    dtE = new DateTime(Convert.ToInt16(e[0]), Convert.ToInt16(e[1]), Convert.ToInt16(e[2]), 23, 59, 59);
                }
                    else
                    {
                        s = sd.Split('/');
                        e = ed.Split('/');
                        dtS = new DateTime(Convert.ToInt16(s[2]), Convert.ToInt16(s[1]), Convert.ToInt16(s[0]));
                    dtE = new DateTime(Convert.ToInt16(e[2]), Convert.ToInt16(e[1]), Convert.ToInt16(e[0]), 23, 59, 59);
                }
				
                smartCard.accessOnData.startTime = Convert.ToUInt32((dtS.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000);
                smartCard.accessOnData.endTime = Convert.ToUInt32((dtE.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000);

            }
            // CRCs are computed after all fields are set so that they cover the final card
            // contents.
            BS2ErrorCode resultCrc = computeCRC(smartCard, out smartCard.header.hdrCRC, out smartCard.header.cardCRC);
            if (resultCrc != BS2ErrorCode.BS_SDK_SUCCESS){
                return ErrorMessage((int)resultCrc, "Can't compute CRC16.");
            }

            BS2ErrorCode resultWrite = (BS2ErrorCode)API.BS2_WriteCard(sdkContext, deviceID, ref smartCard);
            if (resultWrite != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)resultWrite, "Got error on BS2_WriteCard.");
            }
            
            return "";
        }
        /// <summary>
        /// Serializes the card into unmanaged memory and computes two CRC16-CCITT values over it,
        /// both seeded with 0xFFFF.
        /// </summary>
        BS2ErrorCode computeCRC(BS2SmartCardData smartCard, out ushort hdrCRC, out ushort cardCRC)
        {
            BS2ErrorCode result = BS2ErrorCode.BS_SDK_SUCCESS;

            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(smartCard));

            // The byte offsets of the fields inside the header mark where each checksummed range
            // starts.
            int offsetCardType = (int)Marshal.OffsetOf(typeof(BS2SmartCardHeader), "cardType");
            int offsetCardCRC = (int)Marshal.OffsetOf(typeof(BS2SmartCardHeader), "cardCRC");

            IntPtr ptrCardType = ptr + offsetCardType;
            Marshal.StructureToPtr(smartCard, ptr, false);

            cardCRC = 0xFFFF;
            hdrCRC = 0xFFFF;



            // The card CRC covers every byte from the cardType field to the end of the whole card
            // structure.
            result = (BS2ErrorCode)API.BS2_ComputeCRC16CCITT(ptrCardType, (uint)(Marshal.SizeOf(typeof(BS2SmartCardData)) - offsetCardType), ref cardCRC);
            if (result == BS2ErrorCode.BS_SDK_SUCCESS)
            {
                // The new card CRC is written into the buffer before the header CRC is computed,
                // because the header range starts at cardCRC and must include its final value.
                Marshal.WriteInt16(ptr, offsetCardCRC, (short)cardCRC);
                // The header CRC covers the bytes from the cardCRC field to the end of the header;
                // if the first computation fails this step is skipped and hdrCRC stays 0xFFFF.
                result = (BS2ErrorCode)API.BS2_ComputeCRC16CCITT(ptr + offsetCardCRC, (uint)(Marshal.SizeOf(typeof(BS2SmartCardHeader)) - offsetCardCRC), ref hdrCRC);
            }

            // The unmanaged buffer is freed on both the success and the failure path, and the SDK
            // status of the last computation is returned.
            Marshal.FreeHGlobal(ptr);
            return result;
        }
        public string eraseCard(UInt32 deviceID)
        {
            // Asks the device to erase the card presented to its reader; the result follows the
            // same empty-on-success convention.
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_EraseCard(sdkContext, deviceID);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_EraseCard.");
            }
            return "";
        }        
        private static string ErrorMessage(Int64 result, string details) {

            // A code of 0 returns only the details, any other code adds a prefix, e.g. (5, "x")
            // gives "ERROR [5]: x".
            return (result == 0 ? "" : "ERROR [" + Convert.ToString(result) + "]: ")  + details;
        }



        public string searchSlave(UInt32 deviceID,bool returnDevicesList)
        {
            string devicesList = "";
            UInt32 devNum;
            IntPtr slaveDevice = IntPtr.Zero;

            // The SDK returns a pointer to a contiguous array of slave device structures together
            // with their count.
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetSlaveDevice(sdkContext, deviceID, out slaveDevice, out devNum);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return ErrorMessage((int)result, "Got error on BS2_GetSlaveDevice.");
            }
            else
            {
                // With no slaves nothing is read or released and an empty list results.
                if (devNum > 0)
                {
                    IntPtr pt = slaveDevice;
                    int structSize = Marshal.SizeOf(typeof(BS2Rs485SlaveDevice));

                    for (UInt32 i = 0; i < devNum; i++)
                    {
                        BS2Rs485SlaveDevice dev = (BS2Rs485SlaveDevice)Marshal.PtrToStructure(pt, typeof(BS2Rs485SlaveDevice));
                        // Entries are joined with '|' and each is "id^^TypeName", e.g. two slaves
                        // give "11^^TypeA|12^^TypeB".
                        devicesList = devicesList + ((devicesList != "") ? "|" : "") + dev.deviceID.ToString() + "^^" + ((BS2DeviceTypeEnum)dev.deviceType).ToString();
                        // The pointer is advanced by the marshalled structure size to reach the
                        // next entry of the native array.
                        pt = (IntPtr)((Int64)pt + structSize);
                        // An existing slave entry is kept, so the first master that reported a
                        // slave stays recorded for it.
                        if (!m_slave_master.ContainsKey(dev.deviceID) )
                        {
                            m_slave_master.Add(dev.deviceID, deviceID);
                        }
                        
                    }

                    // The native array is released once all entries have been copied into managed
                    // structures.
                    API.BS2_ReleaseObject(slaveDevice);
                }
            }
            // The list is returned only on request; with false the call serves just to fill the
            // slave-to-master map.
            if (returnDevicesList)
            {
                return devicesList;
            }
            else
            {
                return "";
            }
            
        }
        public void initSlaveList()
        {
            // Replaces the slave-to-master map with an empty one, dropping every pair recorded by
            // earlier searches.
            m_slave_master = new Hashtable();
        }
        public string slaveIsConnected(UInt32 slaveId)
        {
            if (m_slave_master.Count == 0)
            {
                return "0";
            }

            // Returns "1" when some earlier searchSlave call recorded this slave ID, otherwise
            // "0"; it does not contact the device.
            if (m_slave_master.ContainsKey(slaveId))
            {
                return "1";
            }
            return "0";
        }

        public string SetAuthConfig1000(UInt32 deviceID, uint userID, byte level)
        {

            try
            {
                // Only one operator is sent, so the list and the native buffer hold exactly one
                // entry.
                List<string> authUsersList = new List<string>();


                authUsersList.Add(userID.ToString());
                
                BS2AuthOperatorLevel optAuth = Util.AllocateStructure<BS2AuthOperatorLevel>();
                int size = Marshal.SizeOf(typeof(BS2AuthOperatorLevel));
                // The operator levels are passed as a native array of structures, so the buffer
                // size is the structure size times the entry count.
                IntPtr ptr = Marshal.AllocHGlobal(size * authUsersList.Count);
                IntPtr addr = ptr;
                // The user ID is stored as the UTF-8 bytes of its decimal text, with the rest of
                // the field zeroed.
                byte[] bytes = Encoding.UTF8.GetBytes(userID.ToString());
                Array.Clear(optAuth.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
                Array.Copy(bytes, optAuth.userID, bytes.Length);
                // Level 1 is kept and any other value is sent as level 0.
                if (level == 1)
                {
                    optAuth.level = 1;
                }
                else
                {
                    optAuth.level = 0;
                }
                Marshal.StructureToPtr(optAuth, addr, false);
                addr += size;


                BS2ErrorCode result = (BS2ErrorCode)API.BS2_SetAuthOperatorLevelEx(sdkContext, deviceID, ptr, (uint)authUsersList.Count);
                // The native buffer is freed right after the call, before the result is checked.
                Marshal.FreeHGlobal(ptr);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return "ERROR SetAuthConfig1000 BS2_SetAuthOperatorLevelEx: " + result.ToString();
                }

                return "";

            }
            catch (Exception e)
            {
                // Any exception from marshalling or the SDK call is returned as text with its
                // message only.
                return "ERROR SetAuthConfig1000 Exception: " + e.Message;
            }



        }


        public string SetAuthConfig(UInt32 deviceID, uint userID, byte level)
        {
            string result = "";

            // The extended auth config is tried first; an empty result means it succeeded and the
            // classic config is left alone.
            result = SetAuthConfigExt(deviceID, userID, level);
            // Any non-empty result from the extended path, including its full-list and duplicate
            // messages, leads to the classic config path below.
            if (result == "") { return result; } //supported

            result = "";
            BS2AuthConfig config;
            BS2ErrorCode resultSDK = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceID, out config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "GetAuthConfig error: " + resultSDK.ToString();
            }
            // numOperators is used both as the count of existing entries and as the slot for the
            // new one.
            byte index = config.numOperators;
            byte[] userIDBytes = Encoding.UTF8.GetBytes(userID.ToString());
            // The operator list holds at most 10 entries, so a device already at 10 is left
            // unchanged.
            if (index >= 10)
            {
                return "SetAuthOperation error: numOperators reached maximum value (" + (10).ToString() + ") for device";
            }
            // The ID is padded with zeros to the full field size so that it compares equal to
            // stored IDs byte for byte, e.g. user 42 becomes the bytes of "42" followed by zeros.
            byte[] userIDBytesFull = new byte[BS2Environment.BS2_USER_ID_SIZE];
            Array.Clear(userIDBytesFull, 0, BS2Environment.BS2_USER_ID_SIZE);
            for (int i = 0; i < userIDBytes.Length; i++) { userIDBytesFull[i] = userIDBytes[i]; }

            // Only the first numOperators entries are checked for the same user ID.
            for (int i = 0; i < index; i++)
            {
                if (userIDBytesFull.SequenceEqual(config.operators[i].userID))
                {
                    return "SetAuthOperation error: operator with userID = " + userID.ToString() + " is already added to device";
                }
            }

            // The count is raised and the new operator placed at the old count, then the whole
            // config is written back.
            config.numOperators = (byte)(index + 1);
            BS2AuthOperatorLevel admin = Util.AllocateStructure<BS2AuthOperatorLevel>();
            Array.Clear(admin.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
            Array.Copy(userIDBytes, 0, admin.userID, 0, userIDBytes.Length);
            admin.level = level;
            config.operators[index] = admin;
            resultSDK = (BS2ErrorCode)API.BS2_SetAuthConfig(sdkContext, deviceID, ref config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "SetAuthOperation error: " + resultSDK.ToString();
            }
            return result;
        }



        public string SetAuthConfigExt(UInt32 deviceID, uint userID, byte level)
        {
            string result = "";

            BS2AuthConfigExt config;
            BS2ErrorCode resultSDK = (BS2ErrorCode)API.BS2_GetAuthConfigExt(sdkContext, deviceID, out config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "GetAuthConfigExt error: " + resultSDK.ToString();
            }
            // Same add logic as the classic config: at most 10 operators, duplicate IDs rejected,
            // the new entry appended at the current count.
            byte index = config.numOperators;
            byte[] userIDBytes = Encoding.UTF8.GetBytes(userID.ToString());
            if (index >= 10)
            {
                return "SetAuthOperation Ext error: numOperators reached maximum value (" + (10).ToString() + ") for device";
            }
            byte[] userIDBytesFull = new byte[BS2Environment.BS2_USER_ID_SIZE];
            Array.Clear(userIDBytesFull, 0, BS2Environment.BS2_USER_ID_SIZE);
            for (int i = 0; i < userIDBytes.Length; i++) { userIDBytesFull[i] = userIDBytes[i]; }

            for (int i = 0; i < index; i++)
            {
                if (userIDBytesFull.SequenceEqual(config.operators[i].userID))
                {
                    return "SetAuthOperation Ext error: operator with userID = " + userID.ToString() + " is already added to device";
                }
            }

            // Appending keeps existing operators in place and writes the full extended config back
            // to the device.
            config.numOperators = (byte)(index + 1);
            BS2AuthOperatorLevel admin = Util.AllocateStructure<BS2AuthOperatorLevel>();
            Array.Clear(admin.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
            Array.Copy(userIDBytes, 0, admin.userID, 0, userIDBytes.Length);
            admin.level = level;
            config.operators[index] = admin;
            resultSDK = (BS2ErrorCode)API.BS2_SetAuthConfigExt(sdkContext, deviceID, ref config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "SetAuthOperation SetAuthConfigExt error: " + resultSDK.ToString();
            }

            return result;
        }

        public string ResetAuthConfig1000(UInt32 deviceID)
        {
            try
            {
                // Removes all operator levels with one SDK call; both SDK errors and exceptions
                // are returned as text.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveAllAuthOperatorLevelEx(sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return "ERROR ResetAuthConfig BS2_RemoveAllAuthOperatorLevelEx: " + result.ToString();
                }
                return "";
            }
            catch (Exception e)
            {
                return "ERROR ResetAuthConfig Exception: " + e.Message;
            }
        }

        public string ResetAuthConfig(UInt32 deviceID)
        {
            string result = "";

            // The extended config is reset first; only a non-empty result from it leads to the
            // classic config reset below.
            result = ResetAuthConfigExt(deviceID);
            if (result == "") { return result; } //supported

            result = "";
            BS2AuthConfig config;
            BS2ErrorCode resultSDK = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceID, out config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "GetAuthConfig error: " + resultSDK.ToString();
            }
            // Setting the count to 0 alone empties the list; the entries are also overwritten
            // below so no old IDs remain in the stored config.
            config.numOperators = 0;

            BS2AuthOperatorLevel admin1 = Util.AllocateStructure<BS2AuthOperatorLevel>();

            byte[] userIDBytes = Encoding.UTF8.GetBytes("");
            Array.Clear(admin1.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
            Array.Copy(userIDBytes, 0, admin1.userID, 0, userIDBytes.Length);
            admin1.level = 0;
            // All 10 operator slots are set to the same entry with an all-zero user ID and level
            // 0.
            for (int i = 0; i < 10; i++) { config.operators[i] = admin1; }
            resultSDK = (BS2ErrorCode)API.BS2_SetAuthConfig(sdkContext, deviceID, ref config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "SetAuthConfig error: " + resultSDK.ToString();
            }
            return result;
        }
        
        public string ResetAuthConfigExt(UInt32 deviceID)
        {
            string result = "";
            BS2AuthConfigExt config;
            BS2ErrorCode resultSDK = (BS2ErrorCode)API.BS2_GetAuthConfigExt(sdkContext, deviceID, out config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "GetAuthConfigExt error: " + resultSDK.ToString();
            }
            // Empties the extended operator list and overwrites all 10 slots with a zeroed user ID
            // and level 0 before writing the config back.
            config.numOperators = 0;

            BS2AuthOperatorLevel admin1 = Util.AllocateStructure<BS2AuthOperatorLevel>();
            byte[] userIDBytes = Encoding.UTF8.GetBytes("");
            Array.Clear(admin1.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
            Array.Copy(userIDBytes, 0, admin1.userID, 0, userIDBytes.Length);
            admin1.level = 0;
            for (int i = 0; i < 10; i++) { config.operators[i] = admin1; }
            resultSDK = (BS2ErrorCode)API.BS2_SetAuthConfigExt(sdkContext, deviceID, ref config);
            if (resultSDK != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                return "SetAuthConfigExt error: " + resultSDK.ToString();
            }

            return result;
        }
        
    }
}
