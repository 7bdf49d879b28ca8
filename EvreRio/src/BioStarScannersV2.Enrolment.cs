/*
 * Builds or updates one user record in a per-device, in-memory buffer of BS2UserFaceExBlob
 * structures, which the class keeps in static dictionaries keyed by device ID. Alongside the
 * buffer it keeps a count of used slots and two lists of user IDs split by admin level. The
 * incoming ID is matched against buffered users on every digit except the last. A match reuses
 * that blob and only appends fingerprints and faces. A miss builds a new blob with ID, name, PIN,
 * validity window, auth modes, access groups and cards. Device capabilities, fetched from the SDK
 * and cached in devicesInfo, decide which parts are filled, and cards, fingerprints and faces go
 * into unmanaged memory blocks whose pointers sit in the blob. The method returns an empty string
 * on full success, the joined messages of steps that failed but were skipped, or a single error
 * message when a step aborts the call.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Globalization;

namespace EvreRio
{
    public sealed partial class BioStarScannersV2: IObjectSafety
  
    {
      /// <summary>
      /// deviceslist is used twice: parsed whole as one unsigned number to key the buffers, and
      /// split on '|' for the per-device loop. The template strings serve at most two fingerprints.
      /// The five header/image/template triples serve at most five faces, so a countfaces above 5
      /// indexes past them and ends in an error appended to the result.
      /// </summary>
      public string AllDevices_AddTemplateAndFace(string deviceslist, uint userID, string userName, string userPwd, int adminLevel, int securityLevel, string sd, string ed, ushort authMode, string accessGroup, byte cardType, string cardID, string cardCustom, string stemplateData1, string stemplateData2, int fingerprints, int fc1, int fc2, byte duress1, byte duress2, uint hasfaces, uint countfaces, string header1, string image1, string template1, string header2, string image2, string template2, string header3, string image3, string template3, string header4, string image4, string template4, string header5, string image5, string template5, string extraCards, string cardQR)
        {
            // Collects messages from steps that fail without aborting; any early return sends back
            // only its own message and drops what was collected here.
            string ret = "";
            // newUser and buffPosition record the lookup result; buffPosition is read only when an
            // existing blob is written back into its slot at the end.
            bool newUser = true;
            int buffPosition = 0;
            // A one-element array holds the blob so its fields can be edited in place and the
            // whole structure copied into the buffer slot at the end.
            BS2UserFaceExBlob[] newBlobs = Util.AllocateStructureArray<BS2UserFaceExBlob>(1);
            uint deviceID;
            try
            {
                // The list must parse as a single number here, because that number keys every
                // per-device dictionary; a value that fails to parse returns G0 before any state
                // is touched.
                deviceID = Convert.ToUInt32(deviceslist);
            }
            catch (Exception e)
            {
                return BioStarScannersV2.ErrorMessage(0, "ERROR G0:" + e.Message);
            }
            // Fetches this device's state or creates it empty, with USER_BLOB_BUFFER_MAX_SIZE
            // fresh slots and a count of 0. Newly created objects reach the dictionaries only
            // through the write-back at the end.
            BS2UserFaceExBlob[] userBlobBuffer = userBlobBufferByDeviceId.ContainsKey(deviceID) ? userBlobBufferByDeviceId[deviceID] : Util.AllocateStructureArray<BS2UserFaceExBlob>(BioStarScannersV2.USER_BLOB_BUFFER_MAX_SIZE);
            int userBlobBufferCount = BioStarScannersV2.userBlobCountByDeviceId.ContainsKey(deviceID) ? BioStarScannersV2.userBlobCountByDeviceId[deviceID] : 0 ;
            List<uint> operatorsBuffer = BioStarScannersV2.operatorsBufferByDeviceId.ContainsKey(deviceID) ? BioStarScannersV2.operatorsBufferByDeviceId[deviceID] : new List<uint>();
            List<uint> operatorsBufferNOT = BioStarScannersV2.operatorsBufferNOTByDeviceId.ContainsKey(deviceID) ? BioStarScannersV2.operatorsBufferNOTByDeviceId[deviceID] : new List<uint>();
            BioStarScannersV2.logMe(Convert.ToUInt32(deviceslist), "checking if it's newUser: " + userID.ToString());
            try
            {
                // Both IDs drop their last digit before comparison, so a buffered "12340" matches
                // an incoming 12341 (1234 == 1234). Only the first match is taken. A buffered ID
                // that is not a number makes Convert.ToUInt32 throw, which returns G1.
                for (int i = 0; i < userBlobBufferCount; i++)
                {
                    BS2UserFaceExBlob userFromBuffer = userBlobBuffer[i];
                    BioStarScannersV2.logMe(Convert.ToUInt32(deviceslist), "userFromBuffer.user.userID: " + Encoding.UTF8.GetString(userFromBuffer.user.userID).TrimEnd('\0'));
                    if (Convert.ToUInt32(Encoding.UTF8.GetString(userFromBuffer.user.userID).TrimEnd('\0')) / 10 == userID / 10)
                    {
                        newBlobs[0] = userFromBuffer;
                        newUser = false;
                        buffPosition = i;
                        // On a match userID is reduced to its prefix, 12341 becoming 1234; on this
                        // path it is used only in log text afterwards.
                        userID = userID / 10;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                return BioStarScannersV2.ErrorMessage(0, "ERROR G1:" + e.Message);
            }

            // Counts up to three card sources before cardID is unwrapped from its duress form, so
            // a "duress*…" value counts as one card. The total sets user.numCards and sizes the
            // card block.
            int numCards = 0;
            if (cardID != "0")
                numCards++;
            if (extraCards != "")
                numCards++;
            if (cardQR != "")
                numCards++;
            if (newUser)
            {
                // For a new user a trailing 1 becomes 0, so 12341 is stored as 12340 and can then
                // qualify for the operator lists at the end; any other last digit is kept.
                if (userID % 10 == 1)
                {
                    userID = userID / 10 * 10;
                }
                // NOTE : Initialize user
                for (int z = 0; z < BS2Environment.BS2_USER_ID_SIZE; z++)
                    newBlobs[0].user.userID[z] = 0;
                // Name and PIN buffers are zeroed so the shorter copies made later stay
                // zero-padded.
                for (int z = 0; z < BS2Environment.BS2_USER_NAME_LEN; z++)
                    newBlobs[0].name[z] = 0;
                for (int z = 0; z < BS2Environment.BS2_PIN_HASH_SIZE; z++)
                    newBlobs[0].pin[z] = 0;
                try
                {
                    // The ID is stored as its decimal digits in UTF-8 over the zeroed array; a
                    // digit string longer than the array makes Array.Copy throw, which returns G2.
                    byte[] source = Encoding.UTF8.GetBytes(userID.ToString());
                    Array.Copy(source, 0, newBlobs[0].user.userID, 0, source.Length);
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G2:" + e.Message);
                }
                try
                {
                    // numFingers and numFaces set here are provisional: the finger and face
                    // branches overwrite, extend or reset them according to device support.
                    // Because numFingers starts equal to fingerprints, a new user's fingerprint
                    // write offset works out to slot 0.
                    newBlobs[0].user.version = 0;
                    newBlobs[0].user.formatVersion = 0;
                    newBlobs[0].user.flag = 1;
                    newBlobs[0].user.numCards = (byte)numCards; // Number of cards
                    BioStarScannersV2.logMe(Convert.ToUInt32(deviceslist), numCards.ToString());
                    newBlobs[0].user.numFingers = (byte)fingerprints;
                    newBlobs[0].user.numFaces = (byte)countfaces;
                    newBlobs[0].user.authGroupID = authMode;
                    newBlobs[0].user.faceChecksum = 0;
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G3:" + e.Message);
                }

                BS2FingerAuthModeEnum parsedEnum;
                BS2CardAuthModeEnum parsedEnum2;
                BS2IDAuthModeEnum parsedEnum3;
                BS2UserSecurityLevelEnum userSecurityLevel;
                try
                {
                    // cardType selects the pair: 0 gives NONE with CARD_BIOMETRIC, 2 gives
                    // BIOMETRIC_ONLY with CARD_PIN, and any other value gives BIOMETRIC_ONLY with
                    // CARD_ONLY. Values are looked up by name, and TryParse leaves the default 0
                    // instead of throwing if a name is absent.
                    if (cardType.Equals(0))
                    {
                        Enum.TryParse<BS2FingerAuthModeEnum>("NONE", out parsedEnum);
                        Enum.TryParse<BS2CardAuthModeEnum>("CARD_BIOMETRIC", out parsedEnum2);    //user cant use pin method
                    }
                    else
                    {
                        Enum.TryParse<BS2FingerAuthModeEnum>("BIOMETRIC_ONLY", out parsedEnum);
                        if (cardType.Equals(2))
                        {
                            Enum.TryParse<BS2CardAuthModeEnum>("CARD_PIN", out parsedEnum2);
                        }
                        else {
                            Enum.TryParse<BS2CardAuthModeEnum>("CARD_ONLY", out parsedEnum2);
                        }
                    }
                    Enum.TryParse<BS2IDAuthModeEnum>("NONE", out parsedEnum3);
                    // The integer is cast straight to the enum, then narrowed to a byte when
                    // stored in the setting.
                    userSecurityLevel = (BS2UserSecurityLevelEnum)securityLevel;
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G5:" + e.Message);
                }
                DateTime startDateTime;
                DateTime endDateTime;

                //"2020-09-30"
                //"12/01/2020"
                try
                {
                    // The format is chosen by looking for '/' in sd only, so ed must use the same
                    // separator. Without '/', parts are read as year-month-day; with it, as
                    // day/month/year. Five parts add hour and minute, any other count uses only
                    // the first three, and fewer than three or non-numeric parts throw, returning
                    // G6.
                    if (sd.IndexOf('/') == -1)
                    {
                        string[] startingDateTimeSplitted = sd.Split('-');
                        if (startingDateTimeSplitted.Count() == 5)
                            startDateTime = new DateTime(Convert.ToInt16(startingDateTimeSplitted[0]), Convert.ToInt16(startingDateTimeSplitted[1]), Convert.ToInt16(startingDateTimeSplitted[2]), Convert.ToInt16(startingDateTimeSplitted[3]), Convert.ToInt16(startingDateTimeSplitted[4]), 0);
                        else
                            startDateTime = new DateTime(Convert.ToInt16(startingDateTimeSplitted[0]), Convert.ToInt16(startingDateTimeSplitted[1]), Convert.ToInt16(startingDateTimeSplitted[2]));
                        string[] endDateTimeSplitted = ed.Split('-');
                        if (endDateTimeSplitted.Count() == 5)
                            endDateTime = new DateTime(Convert.ToInt16(endDateTimeSplitted[0]), Convert.ToInt16(endDateTimeSplitted[1]), Convert.ToInt16(endDateTimeSplitted[2]), Convert.ToInt16(endDateTimeSplitted[3]), Convert.ToInt16(endDateTimeSplitted[4]), 0);
                        else
                            endDateTime = new DateTime(Convert.ToInt16(endDateTimeSplitted[0]), Convert.ToInt16(endDateTimeSplitted[1]), Convert.ToInt16(endDateTimeSplitted[2]));
                    }
                    else
                    {
                        string[] startingDateTimeSplitted = sd.Split('/');
                        if (startingDateTimeSplitted.Count() == 5)
                            startDateTime = new DateTime(Convert.ToInt16(startingDateTimeSplitted[2]), Convert.ToInt16(startingDateTimeSplitted[1]), Convert.ToInt16(startingDateTimeSplitted[0]), Convert.ToInt16(startingDateTimeSplitted[3]), Convert.ToInt16(startingDateTimeSplitted[4]), 0);
                        else
                            startDateTime = new DateTime(Convert.ToInt16(startingDateTimeSplitted[2]), Convert.ToInt16(startingDateTimeSplitted[1]), Convert.ToInt16(startingDateTimeSplitted[0]));
                        string[] endDateTimeSplitted = ed.Split('/');
                        if (endDateTimeSplitted.Count() == 5)
                            endDateTime = new DateTime(Convert.ToInt16(endDateTimeSplitted[2]), Convert.ToInt16(endDateTimeSplitted[1]), Convert.ToInt16(endDateTimeSplitted[0]), Convert.ToInt16(endDateTimeSplitted[3]), Convert.ToInt16(endDateTimeSplitted[4]), 0);
                        else
                            endDateTime = new DateTime(Convert.ToInt16(endDateTimeSplitted[2]), Convert.ToInt16(endDateTimeSplitted[1]), Convert.ToInt16(endDateTimeSplitted[0]));
                    }

                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G6:" + e.Message);
                }
                try
                {
                    // Subtracting the epoch's ticks and dividing by 10,000,000 gives whole seconds
                    // since the Unix epoch; a moment one day after the epoch yields 86400. No
                    // time-zone conversion is applied. A moment before the epoch or beyond the
                    // uint range makes Convert.ToUInt32 throw, which returns G7.
                    newBlobs[0].setting.startTime = Convert.ToUInt32((startDateTime.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000L);
                    newBlobs[0].setting.endTime = Convert.ToUInt32((endDateTime.Ticks - new DateTime(1970, 1, 1).Ticks) / 10000000L);
                    newBlobs[0].setting.fingerAuthMode = (byte)parsedEnum;
                    newBlobs[0].setting.cardAuthMode = (byte)parsedEnum2;
                    newBlobs[0].setting.idAuthMode = (byte)parsedEnum3;
                    newBlobs[0].setting.securityLevel = (byte)userSecurityLevel;
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G7:" + e.Message);
                }

                // All 16 group slots are cleared first so unused entries read 0.
                Array.Clear(newBlobs[0].accessGroupId, 0, 16);
                try
                {
                    // Eight hex characters form four pairs, and each pair other than "FF" fills
                    // the next slot. For example, "0A03FFFF" yields groups 10 and 3. Only
                    // uppercase "FF" is skipped, so "ff" parses as 255. Any other length assigns
                    // group 1 alone, and a non-hex pair returns G8.
                    if (accessGroup.Length == 8)
                    {
                        int index = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            string hex =accessGroup[2*i].ToString()+accessGroup[2*i+1].ToString();
                            if (hex != "FF") {
                                newBlobs[0].accessGroupId[index] = uint.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                                index++;
                            }
                        }
                    }
                    else
                        newBlobs[0].accessGroupId[0] = 1;
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G8:" + e.Message);
                }
            }

            // Every iteration edits the same newBlobs[0], so the capabilities of the device being
            // processed decide what gets stored.
            string[] devices = deviceslist.Split('|');
            for (uint iDevice = 0; iDevice < devices.Length; iDevice++)
            {
                BS2ErrorCode result;
                uint uiDevice = 0;
                BS2SimpleDeviceInfo deviceInfo;
                try
                {
                    uiDevice = Convert.ToUInt32(devices[iDevice]);
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G9:" + e.Message);
                }
                try
                {
                    // devicesInfo caches BS2_GetDeviceInfo results across calls so a device is
                    // queried once; an SDK failure returns its code at once.
                    if (devicesInfo.ContainsKey(uiDevice)) {
                        deviceInfo = devicesInfo[uiDevice];
                        BioStarScannersV2.logMe(uiDevice, "DeviceInfo already in structure.");
                    }
                    else
                    {
                        BioStarScannersV2.logMe(uiDevice, "Trying BS2_GetDeviceInfo...");
                        result = (BS2ErrorCode)API.BS2_GetDeviceInfo(sdkContext, uiDevice, out deviceInfo);
                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            return  BioStarScannersV2.ErrorMessage((int)result, "Can't get device information.");
                        }
                        BioStarScannersV2.logMe(uiDevice, "BS2_GetDeviceInfo result:" + ((int)result).ToString());
                        devicesInfo.Add(uiDevice, deviceInfo);
                    }
                }

                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "BS2_GetDeviceInfo:" + e.ToString());
                }
                // For these device type codes the extended auth-mode masks are preset, for
                // existing users as well. The face-ex branch below overwrites them again.
                if (deviceInfo.type == 29
                    || deviceInfo.type == 30
                    || deviceInfo.type == 31
                    || deviceInfo.type == 32
                    || deviceInfo.type == 34
                    || deviceInfo.type == 19
                    || deviceInfo.type == 35)
                {
                    newBlobs[0].settingEx.faceAuthMode = 0xfe;//BS2_AUTH_MODE_MASK 1111 1110 (except pin_only)
                    newBlobs[0].settingEx.fingerprintAuthMode = 0xff;//BS2 AUTH_MODE_MASK
                    newBlobs[0].settingEx.cardAuthMode = 0x15;//Card | pin
                    newBlobs[0].settingEx.idAuthMode = 0x28;//Face | pin
                }
                BioStarScannersV2.logMe(uiDevice, "Trying to get faceExScanSupported for user : " + userID.ToString() + " ... countfaces: " + countfaces.ToString());
                bool faceExScanSupported = false;
                // Extended info is requested only when faces are supplied. A single bit of
                // deviceInfoEx.supported then chooses between the two face formats handled below,
                // and a failed call returns at once.
                if (countfaces > 0)
                {
                    BS2SimpleDeviceInfo deviceInfoBase;
                    BS2SimpleDeviceInfoEx deviceInfoEx;
                    result = (BS2ErrorCode)API.BS2_GetDeviceInfoEx(sdkContext, uiDevice, out deviceInfoBase, out deviceInfoEx);
                    BioStarScannersV2.logMe(uiDevice, "BS2_GetDeviceInfoEx result: " + result.ToString());
                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        return BioStarScannersV2.ErrorMessage((int)result, "Can not get device information Ex.");
                    }
                    faceExScanSupported = (deviceInfoEx.supported & 0x40000) == 0x40000;
                    BioStarScannersV2.logMe(uiDevice, "faceExScanSupported deviceInfoEx.supported: " + deviceInfoEx.supported.ToString());
                    BioStarScannersV2.logMe(uiDevice, "faceExScanSupported result: "+ faceExScanSupported.ToString());
                }


                bool cardSupported;
                bool fingerSupported;
                bool pinSupported;
                bool faceSupported;
                bool userNameSupported;
                try
                {
                    // Convert.ToBoolean turns any nonzero capability value into true.
                    cardSupported = Convert.ToBoolean(deviceInfo.cardSupported);
                    fingerSupported = Convert.ToBoolean(deviceInfo.fingerSupported);
                    pinSupported = Convert.ToBoolean(deviceInfo.pinSupported);
                    faceSupported = Convert.ToBoolean(deviceInfo.faceSupported);
                    userNameSupported = Convert.ToBoolean(deviceInfo.userNameSupported);
                }
                catch (Exception e)
                {
                    return BioStarScannersV2.ErrorMessage(0, "ERROR G10:" + e.Message);
                }


                // The name is copied only for a new user on a device with name support. Its UTF-8
                // bytes are laid over the zeroed buffer, so the rest stays zero.
                if (userNameSupported && userName.Length > 0 && newUser)
                {
                    byte[] source = Encoding.UTF8.GetBytes(userName);
                    Array.Copy(source, 0, newBlobs[0].name, 0, source.Length);
                }

                // The plain text is marshalled as ANSI and BS2_MakePinCode writes
                // BS2_PIN_HASH_SIZE bytes into unmanaged memory, which are then copied into the
                // blob. Both unmanaged buffers are freed on success and on the failing return. An
                // exception is appended to ret, and enrolment continues with the PIN left zeroed.
                if (pinSupported && userPwd.Length > 0 && newUser)
                {
                    try
                    {
                        IntPtr pin = Marshal.AllocHGlobal(BS2Environment.BS2_PIN_HASH_SIZE);
                        IntPtr pPlain = Marshal.StringToHGlobalAnsi(userPwd);
                        result = (BS2ErrorCode)API.BS2_MakePinCode(sdkContext, pPlain, pin);
                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            Marshal.FreeHGlobal(pin);
                            Marshal.FreeHGlobal(pPlain);
                            return BioStarScannersV2.ErrorMessage((int)result, "Couldn't convert password to pin code.");
                        }
                        Marshal.Copy(pin, newBlobs[0].pin, 0, BS2Environment.BS2_PIN_HASH_SIZE);
                        Marshal.FreeHGlobal(pin);
                        Marshal.FreeHGlobal(pPlain);
                    }
                    catch (Exception e)
                    {
                        ret += BioStarScannersV2.ErrorMessage((int)uiDevice, "Exception pinCode:" + e.Message);
                    }
                }

                bool isDURESSv1 = false;
                // The duress form is "duress*<flag>*<card>". With flag "1" the factory config is
                // read, and isDURESSv1 becomes true only for the listed firmware versions; the
                // first also needs an exact revision-string match. In every case cardID is
                // replaced by the third part before cards are written.
                if (cardID.StartsWith("duress"))
                {
                    string[] c_strings = cardID.Split('*');
                    if (c_strings[1] == "1")
                    {
                        BS2FactoryConfig factoryConfig;
                        result = (BS2ErrorCode)API.BS2_GetFactoryConfig(sdkContext, uiDevice, out factoryConfig);
                        if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            return BioStarScannersV2.ErrorMessage((int)result, "Got error on BS2_GetFactoryConfig.");
                        }
                        if (factoryConfig.firmwareVer.major == 1 && factoryConfig.firmwareVer.minor == 2 && factoryConfig.firmwareVer.ext == 4 && string.Compare(System.Text.Encoding.Default.GetString(factoryConfig.firmwareRev), "2017/11/22 15:22:15") == 0 || ((factoryConfig.firmwareVer.major == 1 && factoryConfig.firmwareVer.minor == 3 && factoryConfig.firmwareVer.ext == 2) || (factoryConfig.firmwareVer.major == 1 && factoryConfig.firmwareVer.minor == 4 && factoryConfig.firmwareVer.ext == 0)))
                        {
                            isDURESSv1 = true;
                        }
                    }
                    else
                        isDURESSv1 = false;
                    cardID = c_strings[2];
                }
                

                // The card block is built only for a new user on a card-capable device with at
                // least one card source, sized numCards × sizeof(BS2CSNCard). An existing user's
                // cardObjs stays as buffered.
                if (cardSupported && newUser && (cardID != "0" || extraCards != "" || cardQR != ""))
                {
                    try
                    {
                        newBlobs[0].cardObjs = Marshal.AllocHGlobal(numCards * Marshal.SizeOf(typeof(BS2CSNCard)));
                        IntPtr ptrSource = newBlobs[0].cardObjs;
                        // Each regular card entry is written as a type byte 1, a size byte
                        // BS2_CARD_DATA_SIZE, then createCard's bytes, so the pointer advances 2 +
                        // BS2_CARD_DATA_SIZE bytes.
                        if (cardID != "0")
                        {
                            byte type = Convert.ToByte(1);
                            Marshal.WriteByte(ptrSource, type);
                            ptrSource += 1;
                            byte size = Convert.ToByte(BS2Environment.BS2_CARD_DATA_SIZE);
                            Marshal.WriteByte(ptrSource, size);
                            ptrSource += 1;
                            byte[] card = BioStarScannersV2.createCard(cardID, cardCustom);
                            Marshal.Copy(card, 0, ptrSource, BS2Environment.BS2_CARD_DATA_SIZE);
                            ptrSource += BS2Environment.BS2_CARD_DATA_SIZE;
                            // On the matching firmware the primary card is also registered through
                            // addToDuressCardList, whose returned text is appended to ret.
                            if (isDURESSv1)
                                ret += addToDuressCardList(uiDevice, card);
                        }
                        if (extraCards != "")
                        {
                            byte type = Convert.ToByte(1);
                            Marshal.WriteByte(ptrSource, type);
                            ptrSource += 1;
                            byte size = Convert.ToByte(BS2Environment.BS2_CARD_DATA_SIZE);
                            Marshal.WriteByte(ptrSource, size);
                            ptrSource += 1;
                            // The extra card is built with a custom value of "0" and is never
                            // added to the duress list.
                            byte[] card = BioStarScannersV2.createCard(extraCards, "0");
                            Marshal.Copy(card, 0, ptrSource, BS2Environment.BS2_CARD_DATA_SIZE);
                            ptrSource += BS2Environment.BS2_CARD_DATA_SIZE;
                        }
                        if (cardQR != "")
                        {
                            // BS2_WriteQRCode turns the QR text into a complete BS2CSNCard, which
                            // is copied byte for byte. On failure numCards drops by one, so one
                            // card fewer is declared while the block keeps its size. The ANSI
                            // string is freed either way.
                            IntPtr ptrFileName = Marshal.StringToHGlobalAnsi(cardQR);
                            BS2CSNCard qrCard = Util.AllocateStructure<BS2CSNCard>();
                            result = (BS2ErrorCode)API.BS2_WriteQRCode(ptrFileName, ref qrCard);
                            if (BS2ErrorCode.BS_SDK_SUCCESS == result)
                            {
                                int qrCardSize = Marshal.SizeOf(typeof(BS2CSNCard));
                                Marshal.Copy(Util.StructToBytes(ref qrCard), 0, ptrSource, qrCardSize);
                                ptrSource += qrCardSize;
                            }
                            else
                            {
                                newBlobs[0].user.numCards--;
                                ret += BioStarScannersV2.ErrorMessage((int)result, "Couldn't convert the QR code.");
                            }
                            Marshal.FreeHGlobal(ptrFileName);
                        }

                    }
                    catch (Exception e)
                    {
                        ret += BioStarScannersV2.ErrorMessage((int)uiDevice, "Exception cardObjs:" + e.Message);
                    }
                }
                else if (newUser)
                {
                    // A new user with no card written gets a null card pointer.
                    newBlobs[0].cardObjs = IntPtr.Zero;
                }

                // A new user gets room for 10 fingerprints. An existing user's numFingers grows by
                // the new count, and the block is resized to max(10, numFingers) slots;
                // ReAllocHGlobal keeps the fingerprints already stored.
                if (fingerSupported && fingerprints > 0)
                {
                    BioStarScannersV2.logMe(uiDevice, "newUser: " + newUser.ToString());
                    BioStarScannersV2.logMe(uiDevice, "fingerprints: " + fingerprints.ToString());
                    try
                    {
                        if (newUser)
                        {
                            newBlobs[0].fingerObjs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BS2Fingerprint)) * 10);
                        }
                        else
                        {
                            newBlobs[0].user.numFingers += (byte)fingerprints;
                            int fingersSize = Marshal.SizeOf(typeof(BS2Fingerprint)) * Math.Max(10, (int)newBlobs[0].user.numFingers);   // room for all the user's fingers
                            newBlobs[0].fingerObjs = newBlobs[0].fingerObjs == IntPtr.Zero ? Marshal.AllocHGlobal(fingersSize) : Marshal.ReAllocHGlobal(newBlobs[0].fingerObjs, (IntPtr)fingersSize);
                        }
                        BioStarScannersV2.logMe(uiDevice, "userBlob[0].user.numFingers: " + newBlobs[0].user.numFingers.ToString());
                        IntPtr pointer = new IntPtr(((IntPtr)newBlobs[0].fingerObjs).ToInt64());
                        // Writing starts after the fingerprints already present. For example, an
                        // existing user with 3 fingers adding 2 gets numFingers 5, a write offset
                        // of 3 slots and indices 4 and 5. A new user starts at slot 0 with indices
                        // 1 and 2.
                        pointer += Marshal.SizeOf(typeof(BS2Fingerprint)) * (newBlobs[0].user.numFingers - fingerprints);
                        BioStarScannersV2.logMe(uiDevice, "(int)userBlob[0].user.numFingers - fingerprints: " + (newBlobs[0].user.numFingers - fingerprints).ToString());
                        BS2Fingerprint finger1 = Util.AllocateStructure<BS2Fingerprint>();
                        finger1.index = (byte)(newBlobs[0].user.numFingers - fingerprints + 1);
                        finger1.flag = duress1;
                        BioStarScannersV2.logMe(uiDevice, "finger1.index" + finger1.index.ToString());
                        byte[] templateData1 = new byte[TEMPLATE_SIZE];
                        byte[] templateData2 = new byte[TEMPLATE_SIZE];
                        // Both strings are decoded whatever the count, so stemplateData2 must be
                        // valid base64 even for one finger, or an exception is appended. Each
                        // template is truncated to TEMPLATE_SIZE and zero-padded.
                        byte[] b1 = Convert.FromBase64String(stemplateData1);
                        byte[] b2 = Convert.FromBase64String(stemplateData2);
                        long length = b1.Length > TEMPLATE_SIZE ? TEMPLATE_SIZE : b1.Length;
                        for (int i = 0; i < length; i++)
                        {
                            templateData1[i] = b1[i];
                        }
                        if (fingerprints == 2) {
                            length = b2.Length > TEMPLATE_SIZE ? TEMPLATE_SIZE : b2.Length;
                            for (int i = 0; i < length; i++)
                            {
                                templateData2[i] = b2[i];
                            }
                        }
                        // The data field holds two TEMPLATE_SIZE halves, and the same template is
                        // copied into both. StructureToPtr with fDeleteOld false writes without
                        // releasing what the slot held.
                        Buffer.BlockCopy(templateData1, 0, finger1.data, 0, TEMPLATE_SIZE);
                        Buffer.BlockCopy(templateData1, 0, finger1.data, TEMPLATE_SIZE, TEMPLATE_SIZE);
                        Marshal.StructureToPtr(finger1, pointer, false);

                        // The second fingerprint goes into the next slot, with duress2 as its flag
                        // and the following index.
                        if (fingerprints == 2)
                        {
                            pointer += Marshal.SizeOf(typeof(BS2Fingerprint));

                            BS2Fingerprint finger2 = Util.AllocateStructure<BS2Fingerprint>();
                            finger2.index = (byte)(newBlobs[0].user.numFingers - fingerprints + 2);
                            finger2.flag = duress2;
                            BioStarScannersV2.logMe(uiDevice, "finger2.index" + finger2.index.ToString());
                            Buffer.BlockCopy(templateData2, 0, finger2.data, 0, TEMPLATE_SIZE);
                            Buffer.BlockCopy(templateData2, 0, finger2.data, TEMPLATE_SIZE, TEMPLATE_SIZE);
                            Marshal.StructureToPtr(finger2, pointer, false);
                        }
                    }
                    catch (Exception e)
                    {
                        ret += BioStarScannersV2.ErrorMessage((int)uiDevice, "Exception fingerObjs:" + e.Message);
                    }
                }else if (newUser)
                {
                    // A new user without fingerprints on this device gets none; an existing user
                    // keeps the fingerprints buffered before.
                    newBlobs[0].user.numFingers = 0;
                    newBlobs[0].fingerObjs = IntPtr.Zero;
                }

                BioStarScannersV2.logMe(uiDevice, "faceExScanSupported: " + faceExScanSupported.ToString() + ", countfaces: "+countfaces.ToString());
                if (faceExScanSupported && countfaces > 0)
                {
                    // Headers are comma-separated key:value pairs such as
                    // "numOfTemplate:2,imageLen:5000". Only the first countfaces rows are read,
                    // and unknown keys are ignored.
                    string[,] fc = new string[,]{
                        { header1, image1, template1 },
                        { header2, image2, template2 },
                        { header3, image3, template3 },
                        { header4, image4, template4 },
                        { header5, image5, template5 } };
                    try
                    {
                        // A first pass counts the faces this format accepts, with 1 or 2
                        // templates, so the block size and numFaces are known before anything is
                        // written.
                        int countFacesCompatible = 0;
                        for (int i = 0; i < countfaces; i++)
                        {
                            byte numOfTemplate = 0;
                            foreach (string token in fc[i, 0].Split(','))
                            {
                                string[] pair = token.Split(':');
                                switch (pair[0])
                                {
                                    case "numOfTemplate":
                                        numOfTemplate = Convert.ToByte(pair[1]);
                                        break;
                                }
                            }
                            BioStarScannersV2.logMe(uiDevice, "numOfTemplate = " + numOfTemplate.ToString());
                            if(numOfTemplate==2 || numOfTemplate == 1)
                                countFacesCompatible++;
                        }
                        BioStarScannersV2.logMe(uiDevice, "countfacesCompatible = "+countFacesCompatible.ToString());
                        int structSize = Marshal.SizeOf(typeof(BS2FaceExWarped));
                        BS2FaceExWarped[] faceEx = Util.AllocateStructureArray<BS2FaceExWarped>(1);
                        // An existing user with a face block keeps those faces: the block is
                        // resized to facesBefore + compatible slots and writing starts after them.
                        // A new user, or one without a block, gets a fresh allocation of just the
                        // compatible slots.
                        int facesBefore = newUser || newBlobs[0].faceExObjs == IntPtr.Zero ? 0 : newBlobs[0].user.numFaces;   // an existing user keeps them
                        newBlobs[0].faceExObjs = facesBefore == 0 ? Marshal.AllocHGlobal(structSize * countFacesCompatible) : Marshal.ReAllocHGlobal(newBlobs[0].faceExObjs, (IntPtr)(structSize * (facesBefore + countFacesCompatible)));
                        IntPtr faceExObjsHeader = newBlobs[0].faceExObjs + structSize * facesBefore;
                        if (newUser)
                        {
                            newBlobs[0].user.numFaces = (byte)countFacesCompatible;
                        }
                        else {
                            newBlobs[0].user.numFaces += (byte)countFacesCompatible;
                        }
                        // Face-ex enrolment overwrites the cardType-based fingerAuthMode and the
                        // presets made for the listed device types.
                        newBlobs[0].setting.fingerAuthMode = 0;
                        newBlobs[0].settingEx.faceAuthMode = 0xb;//BS2_AUTH_MODE_MASK 0000 1011
                        newBlobs[0].settingEx.cardAuthMode = 0x15;//Card | pin
                        newBlobs[0].settingEx.idAuthMode = 0xff;//BS2 AUTH_MODE_MASK

                        int facesWritten = 0;
                        for (int i = 0; i < countfaces; i++)
                        {
                            BioStarScannersV2.logMe(uiDevice, "HEADER: ||" + fc[i, 0] + "||");
                            byte numberOfTemplate = 0;
                            uint imageLength = 0;
                            foreach (string token in fc[i, 0].Split(','))
                            {
                                string[] pair = token.Split(':');
                                switch (pair[0])
                                {
                                    case "numOfTemplate":
                                        numberOfTemplate = Convert.ToByte(pair[1]);
                                        break;
                                    case "imageLen":
                                        imageLength = Convert.ToUInt32(pair[1]);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (numberOfTemplate != 2 && numberOfTemplate != 1)
                            {
                                BioStarScannersV2.logMe(uiDevice, "Synching F2, template is FS2 format, skip this template");
                                continue;
                            }
                            // numFaces already includes the new faces, so indices continue after
                            // the old ones. For example, 2 stored faces plus 3 new gives numFaces
                            // 5 and indices 3, 4 and 5. Skipped headers use no index, since
                            // facesWritten rises only for faces that are written.
                            byte faceIndex = (byte)(newBlobs[0].user.numFaces - countFacesCompatible + ++facesWritten);
                            byte flag = Convert.ToByte(1);
                            byte[] imageData = Convert.FromBase64String(fc[i, 1]);
                            byte[] templateData1 = Convert.FromBase64String(fc[i, 2]);
                            faceEx[0].faceIndex = faceIndex;
                            faceEx[0].numOfTemplate = numberOfTemplate;
                            faceEx[0].flag = flag;
                            faceEx[0].imageLen = imageLength;
                            // The image is zero-padded to a fixed 40960 bytes; a longer image
                            // makes BlockCopy throw, and the message is appended to ret.
                            faceEx[0].imageData = new byte[40960];
                            Buffer.BlockCopy(imageData, 0, faceEx[0].imageData, 0, imageData.Length);
                            for (int e = imageData.Length; e < 40960; e++) { //complete with 0
                                faceEx[0].imageData[e] = 0;
                            }
                            faceEx[0].unused = new byte[6];
                            for (int u = 0; u < 6; u++)
                            {
                                faceEx[0].unused[u] = 0;
                            }
                            faceEx[0].irImageLen = 0;
                            faceEx[0].irImageData = new byte[30720];
                            for (int s = 0; s < 30720; s++)
                            {
                                faceEx[0].irImageData[s] = 0;
                            }
                            // All 20 template slots start as zeroed 552-byte entries before slots
                            // 0 and 1 are filled.
                            faceEx[0].templateEx = Util.AllocateStructureArray<BS2TemplateEx>(20); // allocate 20 slots
                            for (int t = 0; t < 20; t++)                                           // initialize each
                            {
                                BS2TemplateEx templateExTemp = Util.AllocateStructure<BS2TemplateEx>();   // initialized to all 0s
                                templateExTemp.isIR = 0;
                                byte[] data = new byte[552];
                                for (int v = 0; v < 552; v++)
                                {
                                    data[v] = 0;
                                }
                                templateExTemp.data = data;
                                faceEx[0].templateEx[t] = templateExTemp;
                            }

                            BioStarScannersV2.logMe(uiDevice, "Copying template data into tempalteEx0.");
                            BS2TemplateEx templateEx0 = Util.AllocateStructure<BS2TemplateEx>();   // initialized to all 0s, not color face
                            templateEx0.isIR = 0; // 0 means color
                            templateEx0.reserved = new byte[3];
                            byte[] templateColor = new byte[552];
                            // The color template is taken from bytes 0–551 of the decoded
                            // template, and the IR template from bytes 552–1103 when there are
                            // two. A decoded template shorter than that makes BlockCopy throw.
                            Buffer.BlockCopy(templateData1, 0, templateColor, 0, 552);
                            templateEx0.data = templateColor;
                            BioStarScannersV2.logMe(uiDevice, "Done.");
                            BS2TemplateEx templateEx1 = Util.AllocateStructure<BS2TemplateEx>();   // initialized to all 0s, IR face
                            if (numberOfTemplate == 2)
                            {
                                BioStarScannersV2.logMe(uiDevice, "Copying template data into tempalteEx1.");
                                templateEx1.isIR = 1; // 1 means IR
                                templateEx1.reserved = new byte[3];
                                byte[] templateIR = new byte[552];
                                Buffer.BlockCopy(templateData1, 552, templateIR, 0, 552);
                                templateEx1.data = templateIR;
                                BioStarScannersV2.logMe(uiDevice, "Done.");
                            }
                            BioStarScannersV2.logMe(uiDevice, "Copying templateEx0 data into faceEx tempalteEx[0].");
                            faceEx[0].templateEx[0] = templateEx0;
                            if (numberOfTemplate == 2)
                            {
                                BioStarScannersV2.logMe(uiDevice, "Copying templateEx1 data into faceEx tempalteEx[1].");
                                faceEx[0].templateEx[1] = templateEx1;
                            }
                            BioStarScannersV2.logMe(uiDevice, "Done.");

                            // The marshalled size is only logged; placement below uses structSize.
                            int ssize = Marshal.SizeOf(faceEx[0]);
                            BioStarScannersV2.logMe(uiDevice, "faceEx[0] size : " + ssize.ToString());

                            // faceEx[0] is refilled for each face, and each marshalled copy goes
                            // into the next contiguous slot, the pointer advancing by structSize.
                            Marshal.StructureToPtr(faceEx[0], faceExObjsHeader, false);
                            faceExObjsHeader += structSize;
                        }
                    }
                    catch (Exception e)
                    {
                        ret += BioStarScannersV2.ErrorMessage((int)uiDevice, "Exception faceExObjs:" + e.Message);
                    }
                }
                else if (faceSupported && countfaces > 0)
                {
                    // This branch handles the other face format for devices with face support but
                    // no face-ex bit, using the same header syntax.
                    string[,] fc = new string[,]{
                        { header1, image1, template1 },
                        { header2, image2, template2 },
                        { header3, image3, template3 },
                        { header4, image4, template4 },
                        { header5, image5, template5 } };
                    try
                    {
                        int countFacesCompatible = 0;
                        for (int i = 0; i < countfaces; i++)
                        {
                            byte numOfTemplate = 0;
                            foreach (string token in fc[i, 0].Split(','))
                            {
                                string[] pair = token.Split(':');
                                switch (pair[0])
                                {
                                    case "numOfTemplate":
                                        numOfTemplate = Convert.ToByte(pair[1]);
                                        break;
                                }
                            }
                            BioStarScannersV2.logMe(uiDevice, "numOfTemplate = "+ numOfTemplate.ToString());
                            // Here a face is usable only when its template count equals
                            // BS_FST_MAX_FACE_TEMPLATE; others are skipped in both passes.
                            if (numOfTemplate == BS_FST_MAX_FACE_TEMPLATE)
                                countFacesCompatible++;
                        }
                        BioStarScannersV2.logMe(uiDevice, "countfacesCompatible = "+ countFacesCompatible.ToString());
                        // A missing face block gets room for five faces, and it is enlarged only
                        // once numFaces exceeds five.
                        if (newBlobs[0].faceObjs == IntPtr.Zero)
                        {
                            newBlobs[0].faceObjs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BS2Face)) * 5);
                        }
                        if (newUser)
                        {
                            newBlobs[0].user.numFaces = (byte)countFacesCompatible;
                        }
                        else
                        {
                            newBlobs[0].user.numFaces += (byte)countFacesCompatible;
                        }
                        if (newBlobs[0].user.numFaces > 5)   // more than the five allocated
                            newBlobs[0].faceObjs = Marshal.ReAllocHGlobal(newBlobs[0].faceObjs, (IntPtr)(Marshal.SizeOf(typeof(BS2Face)) * newBlobs[0].user.numFaces));
                        IntPtr pointer = new IntPtr(((IntPtr)newBlobs[0].faceObjs).ToInt64());
                        // The write offset skips the faces already stored, counted the same way as
                        // for fingerprints.
                        pointer += Marshal.SizeOf(typeof(BS2Face)) * (newBlobs[0].user.numFaces - countFacesCompatible);
                        BioStarScannersV2.logMe(uiDevice, "countfaces: " + countfaces.ToString());
                        BioStarScannersV2.logMe(uiDevice, "countfacesCompatible: " + countFacesCompatible.ToString());
                        BS2FaceAuthModeEnum output;
                        // The face enum's BIOMETRIC_ONLY value is stored in
                        // setting.fingerAuthMode.
                        Enum.TryParse<BS2FaceAuthModeEnum>("BIOMETRIC_ONLY", out output);
                        newBlobs[0].setting.fingerAuthMode = (byte)output;

                        int facesWritten = 0;
                        for (int i = 0; i < countfaces; i++)
                        {
                            BioStarScannersV2.logMe(uiDevice, "HEADER: ||" + fc[i, 0] + "||");
                            byte numberOfTemplate = 0;
                            // imageLen is parsed as a ushort, so a value above 65535 throws
                            // OverflowException, which is appended to ret.
                            ushort imageLength = 0;
                            foreach (string token in fc[i, 0].Split(','))
                            {
                                string[] pair = token.Split(':');
                                switch (pair[0])
                                {
                                    case "numOfTemplate":
                                        numberOfTemplate = Convert.ToByte(pair[1]);
                                        break;
                                    case "imageLen":
                                        imageLength = Convert.ToUInt16(pair[1]);
                                        break;
                                }
                            }
                            if (numberOfTemplate != BS_FST_MAX_FACE_TEMPLATE) {
                                BioStarScannersV2.logMe(uiDevice, "Synching FS2, template is F2 format, skip this template");
                                continue;
                            }
                            BioStarScannersV2.logMe(uiDevice, "i: " + i.ToString());
                            byte faceIndex = (byte)(newBlobs[0].user.numFaces - countFacesCompatible + ++facesWritten);
                            BioStarScannersV2.logMe(uiDevice, "faceIndex: " + faceIndex.ToString());
                            BioStarScannersV2.logMe(uiDevice, "numOfTemplate: " + numberOfTemplate.ToString());
                            byte flag = Convert.ToByte(0);
                            BioStarScannersV2.logMe(uiDevice, "image len: " + imageLength.ToString());
                            byte[] imageData = Convert.FromBase64String(fc[i, 1]);
                            byte[] templateData = Convert.FromBase64String(fc[i, 2]);
                            BioStarScannersV2.logMe(uiDevice, "imageData len: " + imageData.Length.ToString());
                            BioStarScannersV2.logMe(uiDevice, "templateData len: " + templateData.Length.ToString());
                            // Each face is written field by field: index, template count, flag 0,
                            // one skipped byte, a 16-bit image length plus two more bytes, an
                            // image area of 16384 and a template area of 90240. Longer data is
                            // truncated to those areas, and each face spans 106632 bytes.
                            Marshal.WriteByte(pointer, faceIndex);
                            pointer += 1;
                            Marshal.WriteByte(pointer, numberOfTemplate);
                            pointer += 1;
                            Marshal.WriteByte(pointer, flag);
                            pointer += 2;
                            Marshal.WriteInt16(pointer, (short)imageLength);
                            pointer += 4;
                            Marshal.Copy(imageData, 0, pointer, Math.Min(imageData.Length, 16384));
                            pointer += 16384;
                            Marshal.Copy(templateData, 0, pointer, Math.Min(templateData.Length, 90240));
                            pointer += 90240;
                        }
                    }
                    catch (Exception e)
                    {
                        ret += BioStarScannersV2.ErrorMessage((int)uiDevice, "Exception faceObjs:" + e.Message);
                    }
                }
                else if (newUser)   // an existing user keeps the faces buffered before
                {
                    newBlobs[0].user.numFaces = 0;
                    newBlobs[0].faceObjs = IntPtr.Zero;
                }

                try {
                    // A new blob is appended at the current count and the count incremented; past
                    // the buffer's capacity the store throws and the message is appended. An
                    // existing blob is overwritten in its own slot.
                    if (newUser)
                    {
                        userBlobBuffer[userBlobBufferCount++] = newBlobs[0];
                        // Only IDs ending in 0 are listed. With adminLevel 1 they join the
                        // operators list until it holds ten; with adminLevel 0 they join the other
                        // list without limit. For example, 12341 normalized to 12340 with
                        // adminLevel 1 is added.
                        if (operatorsBuffer.Count < 10 && adminLevel == 1 && userID % 10 == 0)
                        {
                            operatorsBuffer.Add(userID);
                        }
                        if (adminLevel == 0 && userID % 10 == 0)
                        {
                            operatorsBufferNOT.Add(userID);
                        }
                    }
                    else
                        userBlobBuffer[buffPosition] = newBlobs[0];

                }
                catch (Exception e)
                {
                    ret += BioStarScannersV2.ErrorMessage((int)uiDevice, "Exception BS2_EnrolUser:" + e.Message);
                }


            }
            // The count is an int copy and must be stored back. Buffers and lists created in this
            // call become visible to later calls only through these assignments.
            userBlobBufferByDeviceId[deviceID] = userBlobBuffer;
            userBlobCountByDeviceId[deviceID] = userBlobBufferCount;
            operatorsBufferByDeviceId[deviceID] = operatorsBuffer;
            operatorsBufferNOTByDeviceId[deviceID] = operatorsBufferNOT;
            return ret;
        }
    }
}
