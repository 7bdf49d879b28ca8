/*
 * Syncs buffered users and operator changes to a device through the device SDK, and reads users,
 * cards, duress cards and logs back from it. Upload is the centre: it takes the per-device blob
 * buffer, user count, operator add/remove lists and clear list kept in dictionaries on the class,
 * enrolls the buffered users, applies operator changes, then resets the buffer through
 * FreeUserBlobBuffer. The user ID readers turn the SDK's fixed-width ID block into joined strings;
 * getCards and Upload's duplicate-card path split that string again, ask for full user records and
 * map card data to user IDs. The log methods connect on demand through Device_ConnectIfNecessary
 * before calling the SDK, and the SDK buffers that the readers receive are released through
 * BS2_ReleaseObject.
 */
namespace EvreRio
{
	using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

	public sealed partial class BioStarScannersV2 : IObjectSafety
	{
		/// <summary>
		/// Adds one card to the device's duress list by reading the whole list, appending the card
		/// and writing the full list back. Returns an empty string on success or when the card is
		/// already listed, and otherwise the accumulated error text.
		/// </summary>
		private string addToDuressCardList(uint deviceID, Byte[] cardData)
		{
			string tmp = "";
			logMe(deviceID, "addToDuressCardList - start.");
			try {
				List<BS2DuressCardList> duressCardlist = new List<BS2DuressCardList>();
				BS2ErrorCode err;
				// getDuressCardlist returns false for an empty list, so the size check only
				// applies when cards were read; Count + 1 > 1000 rejects the add once 1000 entries
				// already exist.
				if (getDuressCardlist(deviceID, duressCardlist) == true && duressCardlist.Count + 1 > 1000)
				{
					return ErrorMessage((int)deviceID, "DuressCardlists can't exceeds the allowable limit[" + 1000 + "]");
				}
				BS2DuressCardList newDuressCardlist = Util.AllocateStructure<BS2DuressCardList>();
				// Copies exactly BS2_CARD_DATA_SIZE bytes; a shorter cardData throws and is
				// reported by the catch below.
				Array.Copy(cardData, newDuressCardlist.cardID, BS2Environment.BS2_CARD_DATA_SIZE);
				newDuressCardlist.issueCount = 0;
				bool isDuplicated = false;
				foreach (BS2DuressCardList eachDuressCardlist in duressCardlist)
				{
					// The match is on the full fixed-size card buffer, so only byte-identical card
					// data counts as a duplicate, and nothing is written to the device in that
					// case.
					if (eachDuressCardlist.cardID.SequenceEqual(newDuressCardlist.cardID) == true)
					{
						isDuplicated = true;
						break;
					}
				}
				logMe(deviceID, "isDuplicated: " + isDuplicated);
				if (isDuplicated == false)
				{
					duressCardlist.Add(newDuressCardlist);
					int dataSize = Marshal.SizeOf(typeof(BS2DuressCardList));
					BS2DuressCardList[] ptrList = duressCardlist.ToArray();
					// The SDK takes one contiguous array, so every entry is marshalled back to
					// back into a single block of dataSize * Count bytes.
					IntPtr cardListPtr = Marshal.AllocHGlobal(dataSize * duressCardlist.Count);
					IntPtr ptr = cardListPtr;
					foreach (BS2DuressCardList card in ptrList)
					{
						Marshal.StructureToPtr(card, ptr, false);
						ptr = ptr + dataSize;
					}
					logMe(deviceID, "BS2_SetDuressCardList - start - count of list: " + (uint)(duressCardlist.Count));
					err = (BS2ErrorCode)API.BS2_SetDuressCardList(sdkContext, deviceID, cardListPtr, (uint)(duressCardlist.Count));
					logMe(deviceID, "BS2_SetDuressCardList - end: " + err);
					if (err != BS2ErrorCode.BS_SDK_SUCCESS)
					{
						tmp += ErrorMessage((int)deviceID, "BS2_SetDuressCardList error: " + err);
					}
					// The block is freed only after BS2_SetDuressCardList has returned, because
					// the SDK reads from it during the call.
					Marshal.FreeHGlobal(cardListPtr);
				}
			} catch (Exception e) {
				tmp += ErrorMessage((int)deviceID, "addToDuressCardList exception: " + e.Message);
			}
			return tmp;
		}

		/// <summary>
		/// Appends every duress card the device reports to the caller's list, walking the returned
		/// native block one structure at a time. Returns true only when the SDK call returns 1 and
		/// at least one card came back; the SDK block is released only on that path.
		/// </summary>
		private bool getDuressCardlist(uint deviceID, List<BS2DuressCardList> blackList)
		{
			IntPtr cardListPtr;
			uint duressCardNum;
			if (API.BS2_GetAllDuressCardList(sdkContext, deviceID, out cardListPtr, out duressCardNum) == 1)
			{
				if (duressCardNum > 0)
				{
					IntPtr ptr = cardListPtr;
					int dataSize = Marshal.SizeOf(typeof(BS2DuressCardList));
					for (int i = 0; i < duressCardNum; i++)
					{
						BS2DuressCardList duressCard = (BS2DuressCardList)Marshal.PtrToStructure(ptr, typeof(BS2DuressCardList));
						blackList.Add(duressCard);
						ptr = (IntPtr)((long)ptr + dataSize);
					}
					API.BS2_ReleaseObject(cardListPtr);
					return true;
				}
				return false;
			}
			return false;
		}
		/// <summary>
		/// Lists which users hold each card on the device, as HTML lines of the form "card =&gt;
		/// user1, user2". The IDs from DeviceGetUserIdsAsTheyAre are packed into a native array,
		/// full user records are fetched in one call, and each user's card objects are walked.
		/// </summary>
		public string getCards(uint deviceID)
		{
			string tmp = "";
			System.Collections.Generic.IDictionary<string, string> usersByCard = new Dictionary<string, string>();
			int cardsize = Marshal.SizeOf(typeof(BS2CSNCard));
			Type handleCardType = typeof(BS2CSNCard);
			string usersIDs = DeviceGetUserIdsAsTheyAre(deviceID);
			// DeviceGetUserIdsAsTheyAre signals failure with a string that starts with "ERROR"; a
			// successful result is a comma-separated ID list.
			if (usersIDs.StartsWith("ERROR") == false)
			{
				string[] userIDS = usersIDs.Split(',');
				uint BS2MAX_USERS_256 = (uint)userIDS.Count();
				IntPtr userIDPtrMAX = Marshal.AllocHGlobal(BS2Environment.BS2_USER_ID_SIZE * Convert.ToInt32(BS2MAX_USERS_256));
				IntPtr _IntPtr = userIDPtrMAX;
				foreach (string userID in userIDS)
				{
					// Each ID is zero-padded to BS2_USER_ID_SIZE bytes, so "42" becomes '4','2'
					// followed by zeros, matching the fixed-width layout the SDK expects.
					byte[] id = new byte[BS2Environment.BS2_USER_ID_SIZE];
					byte[] userIDBytes = System.Text.Encoding.UTF8.GetBytes(userID);
					Array.Clear(id, 0, BS2Environment.BS2_USER_ID_SIZE);
					Array.Copy(userIDBytes, 0, id, 0, userIDBytes.Length);
					Marshal.Copy(id, 0, _IntPtr, BS2Environment.BS2_USER_ID_SIZE);
					_IntPtr = _IntPtr + BS2Environment.BS2_USER_ID_SIZE;
				}
				BS2UserFaceExBlob[] deviceUserBlobs = new BS2UserFaceExBlob[BS2MAX_USERS_256];
				int re = API.BS2_GetUserInfosFaceEx(sdkContext, deviceID, userIDPtrMAX, BS2MAX_USERS_256, deviceUserBlobs);
				// The ID array is only an input to BS2_GetUserInfosFaceEx and can be freed once
				// the call returns.
				Marshal.FreeHGlobal(userIDPtrMAX);

				if (re == 1)
				{
					for (int i = 0; i < BS2MAX_USERS_256; i++)
					{
						IntPtr _ip = deviceUserBlobs[i].cardObjs;
						if (deviceUserBlobs[i].user.numCards > 0)
						{
							// Card objects for one user sit back to back, so _ip moves forward by
							// sizeof(BS2CSNCard) for each of the numCards entries.
							for (byte s = 0; s < deviceUserBlobs[i].user.numCards; s++)
							{
								string card = ByteArrayToString(((BS2CSNCard)Marshal.PtrToStructure(_ip, handleCardType)).data);
								// Two users holding the same card end up in one entry, for example
								// "A1B2 => 5, 9".
								if (usersByCard.ContainsKey(card))
								{
									usersByCard[card] = usersByCard[card] + ", " + System.Text.Encoding.ASCII.GetString(deviceUserBlobs[i].user.userID).TrimEnd('\0');
								}else
								{
									usersByCard.Add(card, System.Text.Encoding.ASCII.GetString(deviceUserBlobs[i].user.userID).TrimEnd('\0'));
								}
								_ip = _ip + cardsize;
							}
						}
						// Releases the SDK objects for this user after its cards have been read.
						ReleaseUserObjects(deviceUserBlobs[i]);
					}
				}else
				{
					return ErrorMessage(999, "DeviceGetUserIdsAsTheyAre() :" + usersIDs);
				}
			}else
			{
				return ErrorMessage(999, "DeviceGetUserIdsAsTheyAre() :" + usersIDs);
			}
			if (usersByCard.Count > 0)
			{
				tmp += "<br>";
				foreach (var entry in usersByCard)
				{
					tmp += entry.Key + " => " + entry.Value + "<br>";
				}
			}
			return tmp;
		}

		/// <summary>
		/// Pushes everything buffered for deviceID to the device and returns
		/// "resultCode[conflicts];bufferedCount;clearMessage", or an error string. Device info is
		/// fetched once and cached in devicesInfo; per-device buffers fall back to empty values
		/// when nothing was queued.
		/// </summary>
		public string Upload(uint deviceID)
		{
			BS2SimpleDeviceInfo device;
			if (devicesInfo.ContainsKey(deviceID))
			{
				device = devicesInfo[deviceID];
			}else
			{
				var resInt = 1;
				try {
					resInt = API.BS2_GetDeviceInfo(sdkContext, deviceID, out device);
				} catch (Exception ex) {
					return ErrorMessage(0, "BS2_GetDeviceInfo:" + ex.ToString());
				}
				if(resInt != 1){
					return ErrorMessage(resInt, "Can't get device information.");
				}
				devicesInfo.Add(deviceID, device);
			}

			string resTxt = "";
			string resTxtMessage = "";
			// The blob buffer and index are filled elsewhere; index is how many leading entries of
			// the buffer hold users to enroll.
			BS2UserFaceExBlob[] userBlobBuffer = !userBlobBufferByDeviceId.ContainsKey(deviceID) ? Util.AllocateStructureArray<BS2UserFaceExBlob>(USER_BLOB_BUFFER_MAX_SIZE) : userBlobBufferByDeviceId[deviceID];
			int index = !userBlobCountByDeviceId.ContainsKey(deviceID) ? 0 : userBlobCountByDeviceId[deviceID];
			List<uint> operatorsBuffer = !operatorsBufferByDeviceId.ContainsKey(deviceID) ? new List<uint>() : operatorsBufferByDeviceId[deviceID];
			List<uint> operatorsBufferNOT = !operatorsBufferNOTByDeviceId.ContainsKey(deviceID) ? new List<uint>() : operatorsBufferNOTByDeviceId[deviceID];
			Hashtable usersToClear = !usersToClearByDeviceId.ContainsKey(deviceID) ? new Hashtable() : usersToClearByDeviceId[deviceID];
			try {

				// Users_Clear runs before enrolment, so removals queued for the device happen
				// before the new users are written.
				resTxtMessage = "Users_Clear: Deleting " + usersToClear.Count + " users " + Users_Clear(deviceID);
				// Enrolls the first index buffered users in one call; its result decides both the
				// duplicate-card report and whether operator changes are applied.
				BS2ErrorCode resInt = (BS2ErrorCode)API.BS2_EnrollUserFaceEx(sdkContext, device.id, userBlobBuffer, Convert.ToUInt32(index), 1);
				string CSNSyncMessage = "";
				// On a duplicate-card rejection, builds card-to-user maps for both the pending
				// buffer and the device, so the reply can name who currently holds each
				// conflicting card.
				if (resInt == BS2ErrorCode.BS_SDK_ERROR_DUPLICATE_CARD)
				{
					//BS_SDK_ERROR_DUPLICATE_CARD
					System.Collections.Generic.IDictionary<string, string> usersByCard = new Dictionary<string, string>();
					System.Collections.Generic.IDictionary<string, string> deviceUsersByCard = new Dictionary<string, string>();
					int cardsize = Marshal.SizeOf(typeof(BS2CSNCard));
					Type handleCardType = typeof(BS2CSNCard);
					for (int i = 0; i < index; i++)
					{
						// The buffered user ID is a fixed-width byte field; trailing zero bytes
						// are trimmed to get the plain ID text.
						string currentUser = System.Text.Encoding.ASCII.GetString(userBlobBuffer[i].user.userID).TrimEnd('\0');
						IntPtr _ip = userBlobBuffer[i].cardObjs;
						for (int j = 0; j < userBlobBuffer[i].user.numCards; j++)
						{
							string card = ByteArrayToString(((BS2CSNCard)Marshal.PtrToStructure(_ip, handleCardType)).data);
							if (usersByCard.ContainsKey(card))
							{
								usersByCard[card] = usersByCard[card] + ", " + currentUser;
							}else
							{
								usersByCard.Add(card, currentUser);
							}
							_ip = _ip + cardsize;
						}
					}
					string usersIDs = DeviceGetUserIdsAsTheyAre(deviceID);
					// When the device's user list cannot be read, deviceUsersByCard stays empty
					// and no conflict text is produced.
					if (usersIDs.StartsWith("ERROR") == false)
					{
						string[] userIDS = usersIDs.Split(',');
						uint BS2MAX_USERS_256 = (uint)userIDS.Count();
						IntPtr userIDPtrMAX = Marshal.AllocHGlobal(BS2Environment.BS2_USER_ID_SIZE * Convert.ToInt32(BS2MAX_USERS_256));
						IntPtr _IntPtr = userIDPtrMAX;
						foreach (string userID in userIDS)
						{
							byte[] id = new byte[BS2Environment.BS2_USER_ID_SIZE];
							byte[] userIDBytes = System.Text.Encoding.UTF8.GetBytes(userID);
							Array.Clear(id, 0, BS2Environment.BS2_USER_ID_SIZE);
							Array.Copy(userIDBytes, 0, id, 0, userIDBytes.Length);
							Marshal.Copy(id, 0, _IntPtr, BS2Environment.BS2_USER_ID_SIZE);
							_IntPtr = _IntPtr + BS2Environment.BS2_USER_ID_SIZE;
						}
						BS2UserFaceExBlob[] deviceUserBlobs = new BS2UserFaceExBlob[BS2MAX_USERS_256];
						BS2ErrorCode err = (BS2ErrorCode)API.BS2_GetUserInfosFaceEx(sdkContext, deviceID, userIDPtrMAX, BS2MAX_USERS_256, deviceUserBlobs);
						Marshal.FreeHGlobal(userIDPtrMAX);
						if (err == BS2ErrorCode.BS_SDK_SUCCESS)
						{
							for (int i = 0; i < BS2MAX_USERS_256; i++)
							{
								IntPtr _ip = deviceUserBlobs[i].cardObjs;
								if (deviceUserBlobs[i].user.numCards > 0)
								{
									for (byte j = 0; j < deviceUserBlobs[i].user.numCards; j++)
									{
										string card = ByteArrayToString(((BS2CSNCard)Marshal.PtrToStructure(_ip, handleCardType)).data);
										if (deviceUsersByCard.ContainsKey(card))
										{
											deviceUsersByCard[card] = deviceUsersByCard[card] + ", " + System.Text.Encoding.ASCII.GetString(deviceUserBlobs[i].user.userID).TrimEnd('\0');
										}else
										{
											deviceUsersByCard.Add(card, System.Text.Encoding.ASCII.GetString(deviceUserBlobs[i].user.userID).TrimEnd('\0'));
										}
										_ip = _ip + cardsize;
									}
								}
								ReleaseUserObjects(deviceUserBlobs[i]);
							}
						}
					}
					// Only cards present in both maps are reported; for example buffered user 7
					// holding card X while device user 3 also holds X gives "Can not sync user 7
					// ... assigned to user 3".
					if (usersByCard.Count > 0 && deviceUsersByCard.Count > 0)
					{
						foreach (var entry in usersByCard)
						{
							string other;
							if (deviceUsersByCard.TryGetValue(entry.Key, out other))
							{
								CSNSyncMessage += " Can not sync user " + entry.Value + " because his card is currently assigned to user " + other + ", please One-Sync user " + other + " first";
							}
						}
					}
				}

				// Operator changes are applied only after a successful enrolment; on any other
				// result both operator lists stay queued for a later Upload.
				if (resInt == BS2ErrorCode.BS_SDK_SUCCESS)
				{
					int adminLevels = GetNrOfAdminsSupported(deviceID, device);
					logMe(deviceID, "nrOfAdminsSupported = " + adminLevels);
					// GetNrOfAdminsSupported returns 1000, 10, or 0 when the factory config cannot
					// be read; with 0 neither branch runs and the operator lists are kept.
					if (adminLevels == 1000)
					{
						string res = "";
						if (operatorsBuffer.Count > 0)
						{
							foreach (uint item in operatorsBuffer)
							{
								res = SetAuthConfig1000(deviceID, item, 1);
								// The first failing SetAuthConfig1000 call ends Upload at once, so
								// the blob buffer is not freed and the unprocessed operators stay
								// queued.
								if (res != "") { return ErrorMessage(0, res); }
							}
							operatorsBuffer.Clear();
							// The cleared list is stored back so the dictionary entry exists even
							// when it was created as a new list above.
							operatorsBufferByDeviceId[deviceID] = operatorsBuffer;
						}
						if (operatorsBufferNOT.Count > 0)
						{
							foreach (uint item in operatorsBufferNOT)
							{
								res = SetAuthConfig1000(deviceID, item, 0);
								if (res != "") { return ErrorMessage(0, res); }
							}
							operatorsBufferNOT.Clear();
							operatorsBufferNOTByDeviceId[deviceID] = operatorsBufferNOT;
						}
					}else if (adminLevels == 10)
					{
						if (operatorsBuffer.Count > 0)
						{
							foreach (uint item in operatorsBuffer)
							{
								SetAuthConfig(deviceID, item, 1);
							}
							operatorsBuffer.Clear();
							operatorsBufferByDeviceId[deviceID] = operatorsBuffer;
						}
						// setOperatorsExt returns an empty string on success; any error text makes
						// Upload fall back to the non-extended auth config through setOperators.
						if (setOperatorsExt(deviceID, operatorsBufferNOT) != "")
						{
							setOperators(deviceID, operatorsBufferNOT);
						}
					}
				}
				// For example a success code, no conflicts, 12 buffered users and the clear
				// message give "<code>;12;Users_Clear: Deleting ...".
				resTxt = resInt + CSNSyncMessage + ";" + index + ";" + resTxtMessage;
				// Runs only when no exception occurred, and resets the buffer and count so the
				// next Upload starts empty.
				FreeUserBlobBuffer(deviceID);
			} catch (Exception ex) {
				return ErrorMessage(0, "Upload:" + ex.ToString());
			}
			return resTxt;
		}
		/// <summary>
		/// Removes each listed operator from the device's extended auth config and writes the
		/// config back after each removal. Returns an empty string on success or error text from
		/// the SDK; the queued list is cleared only when the device had operators and the list was
		/// non-empty.
		/// </summary>
		private string setOperatorsExt(uint deviceID, List<uint> operatorsBufferNOT)
		{
			string tmp = "";
			BS2ErrorCode err;
			BS2AuthConfigExt authConfig;
			err = (BS2ErrorCode)API.BS2_GetAuthConfigExt(sdkContext, deviceID, out authConfig);
			if (err != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				return "BS2_GetAuthConfig error: " + err;
			}
			byte numOperators = authConfig.numOperators;
			if (numOperators > 0)
			{
				if (operatorsBufferNOT.Count > 0)
				{
					foreach (uint no in operatorsBufferNOT)
					{
						// The operator is matched by its decimal text, zero-padded to
						// BS2_USER_ID_SIZE, so 42 matches a userID of '4','2' followed by zeros.
						byte[] tmpOper = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(no));
						byte[] noOp = new byte[BS2Environment.BS2_USER_ID_SIZE];
						Array.Clear(noOp, 0, BS2Environment.BS2_USER_ID_SIZE);
						for (int iChar = 0; iChar < tmpOper.Length; iChar++)
						{
							noOp[iChar] = tmpOper[iChar];
						}
						for (int i = 0; i < numOperators; i++)
						{
							if (noOp.SequenceEqual(authConfig.operators[i].userID))
							{
								// Closes the gap by shifting later entries down one slot; with
								// [A,B,C] and B removed, C moves to slot 1.
								for (int j = i; j < numOperators - 1; j++)
								{
									authConfig.operators[j] = authConfig.operators[j + 1];
								}
								BS2AuthOperatorLevel zero = Util.AllocateStructure<BS2AuthOperatorLevel>();
								tmpOper = System.Text.Encoding.UTF8.GetBytes("");
								Array.Clear(zero.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
								Array.Copy(tmpOper, 0, zero.userID, 0, tmpOper.Length);
								zero.level = 0;
								// The freed last slot is overwritten with a zeroed entry of level
								// 0, and numOperators shrinks so later loop bounds see the shorter
								// list.
								authConfig.operators[numOperators - 1] = zero;
								authConfig.numOperators = (byte)(numOperators - 1);
								numOperators = authConfig.numOperators;
								err = (BS2ErrorCode)API.BS2_SetAuthConfigExt(sdkContext, deviceID, ref authConfig);
								if (err != BS2ErrorCode.BS_SDK_SUCCESS)
									return "BS2_SetAuthConfigExt error: " + err;   // Upload removes them by the auth config then
							}
						}
					}
					operatorsBufferNOT.Clear();
					operatorsBufferNOTByDeviceId[deviceID] = operatorsBufferNOT;
				}
			}
			return tmp;
		}
		/// <summary>
		/// Same removal as setOperatorsExt but on the non-extended BS2AuthConfig; the result of
		/// BS2_SetAuthConfig is not checked, so this returns text only when reading the config
		/// fails.
		/// </summary>
		private string setOperators(uint deviceID, List<uint> operatorsBufferNOT)
		{
			string tmp = "";
			BS2ErrorCode err;
			BS2AuthConfig authConfig;
			err = (BS2ErrorCode)API.BS2_GetAuthConfig(sdkContext, deviceID, out authConfig);
			if (err != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				return "BS2_GetAuthConfig error: " + err + ";;";
			}
			byte numOperators = authConfig.numOperators;
			if (numOperators > 0)
			{
				if (operatorsBufferNOT.Count > 0)
				{
					foreach (uint no in operatorsBufferNOT)
					{
						byte[] tmpOper = System.Text.Encoding.UTF8.GetBytes(Convert.ToString(no));
						byte[] noOp = new byte[BS2Environment.BS2_USER_ID_SIZE];
						Array.Clear(noOp, 0, BS2Environment.BS2_USER_ID_SIZE);
						for (int iChar = 0; iChar < tmpOper.Length; iChar++)
						{
							noOp[iChar] = tmpOper[iChar];
						}
						for (int i = 0; i < numOperators; i++)
						{
							if (noOp.SequenceEqual(authConfig.operators[i].userID))
							{
								for (int j = i; j < numOperators - 1; j++)
								{
									authConfig.operators[j] = authConfig.operators[j + 1];
								}
								BS2AuthOperatorLevel zero = Util.AllocateStructure<BS2AuthOperatorLevel>();
								tmpOper = System.Text.Encoding.UTF8.GetBytes("");
								Array.Clear(zero.userID, 0, BS2Environment.BS2_USER_ID_SIZE);
								Array.Copy(tmpOper, 0, zero.userID, 0, tmpOper.Length);
								zero.level = 0;
								authConfig.operators[numOperators - 1] = zero;
								authConfig.numOperators = (byte)(numOperators - 1);
								numOperators = authConfig.numOperators;
								err = (BS2ErrorCode)API.BS2_SetAuthConfig(sdkContext, deviceID, ref authConfig);
							}
						}
					}
					operatorsBufferNOT.Clear();
					operatorsBufferNOTByDeviceId[deviceID] = operatorsBufferNOT;
				}
			}
			return tmp;
		}

		/// <summary>
		/// Chooses between two operator-level schemes from the device type and firmware version
		/// read from the factory config. A listed type whose firmware is below its threshold
		/// returns 10; every other device returns 1000. For example, type 8 running 1.7.3 compares
		/// below 1.8.0 and gets 10.
		/// </summary>
		private int GetNrOfAdminsSupported(uint deviceID, BS2SimpleDeviceInfo deviceInfo)
		{
			BS2FactoryConfig factoryConfig;
			if (API.BS2_GetFactoryConfig(sdkContext, deviceID, out factoryConfig) != 1)
			{
				return 0;
			}
			// Builds "major.minor.ext" so System.Version can compare it; 1.10.0 correctly ranks
			// above 1.9.0, which a string comparison would not.
			string firmWare = factoryConfig.firmwareVer.major.ToString() + "." + factoryConfig.firmwareVer.minor.ToString() + "." + factoryConfig.firmwareVer.ext.ToString();
			System.Version deviceVersion = new System.Version(firmWare);
			if ((deviceInfo.type == 8 &&							deviceVersion.CompareTo(new System.Version("1.8.0")) < 0) ||
				(deviceInfo.type == 9 &&							deviceVersion.CompareTo(new System.Version("1.7.0")) < 0) ||
				(deviceInfo.type == 12 &&							deviceVersion.CompareTo(new System.Version("1.5.0")) < 0) ||
				(deviceInfo.type == 18 &&							deviceVersion.CompareTo(new System.Version("1.2.0")) < 0) ||
				(deviceInfo.type == 10 &&							deviceVersion.CompareTo(new System.Version("1.3.0")) < 0) ||
				(deviceInfo.type == BS_FST_MAX_FACE_TEMPLATE &&		deviceVersion.CompareTo(new System.Version("1.0.1")) < 0) ||
				(deviceInfo.type == 14 &&							deviceVersion.CompareTo(new System.Version("1.3.0")) < 0) ||
				(deviceInfo.type == 17 &&							deviceVersion.CompareTo(new System.Version("1.3.0")) < 0) ||
				(deviceInfo.type == 13 &&							deviceVersion.CompareTo(new System.Version("1.4.0")) < 0) ||
				(deviceInfo.type == 19 &&							deviceVersion.CompareTo(new System.Version("1.0.0")) < 0) ||
				(deviceInfo.type == 29 &&							deviceVersion.CompareTo(new System.Version("1.0.0")) < 0) ||
				(deviceInfo.type == 30 &&							deviceVersion.CompareTo(new System.Version("1.0.0")) < 0) ||
				(deviceInfo.type == 35 &&							deviceVersion.CompareTo(new System.Version("1.0.0")) < 0))
			{
				return 10;
			}
			return 1000;
		}

		// Releases what the SDK allocated for a user it read
		private static void ReleaseUserObjects(BS2UserFaceExBlob user)
		{
			// Zero pointers are skipped, so a user with no cards or no faces needs no special
			// case.
			foreach (IntPtr obj in new[] { user.cardObjs, user.fingerObjs, user.faceObjs, user.faceExObjs })
				if (obj != IntPtr.Zero)
					API.BS2_ReleaseObject(obj);
		}

		/// <summary>
		/// Frees the native card, finger, face and faceEx memory of the first count buffered users
		/// with Marshal.FreeHGlobal, then stores a fresh buffer and a zero count for the device.
		/// When nothing is stored for the device, the count is 0 and only the fresh buffer is
		/// saved.
		/// </summary>
		public void FreeUserBlobBuffer(uint deviceID)
		{
			BS2UserFaceExBlob[] userBlobBuffer = !userBlobBufferByDeviceId.ContainsKey(deviceID) ? Util.AllocateStructureArray<BS2UserFaceExBlob>(USER_BLOB_BUFFER_MAX_SIZE) : userBlobBufferByDeviceId[deviceID];
			int index = !userBlobCountByDeviceId.ContainsKey(deviceID) ? 0 : userBlobCountByDeviceId[deviceID];
			for (int i = 0; i < index; i++)
			{
				if (userBlobBuffer[i].cardObjs != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(userBlobBuffer[i].cardObjs);
				}
				if (userBlobBuffer[i].fingerObjs != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(userBlobBuffer[i].fingerObjs);
				}
				if (userBlobBuffer[i].faceObjs != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(userBlobBuffer[i].faceObjs);
				}
				if (userBlobBuffer[i].faceExObjs != IntPtr.Zero)
				{
					Marshal.FreeHGlobal(userBlobBuffer[i].faceExObjs);
				}
			}
			index = 0;
			userBlobBuffer = Util.AllocateStructureArray<BS2UserFaceExBlob>(USER_BLOB_BUFFER_MAX_SIZE);
			userBlobBufferByDeviceId[deviceID] = userBlobBuffer;
			userBlobCountByDeviceId[deviceID] = index;
		}


		/// <summary>
		/// Returns the device's user IDs divided by 10 and de-duplicated, joined with ';'.
		/// BS2_GetUserList is retried up to SDKRetriesMax times with a SDKRetriesTimeout pause
		/// between tries; if every try fails the device is disconnected and an error string
		/// returned.
		/// </summary>
		public string DeviceGetUserIds(uint deviceID)
		{
			List<string> userIds = new List<string>();
			long id = 0L;
			IntPtr hGlobalUserID = IntPtr.Zero;
			uint deviceUserIDCount = 0U;
			IntPtr userIDPtrMAX = Marshal.AllocHGlobal(3200);
			API.IsAcceptableUserID f = null;
			int tryAgain = 0;
			BS2ErrorCode resInt = default(BS2ErrorCode);
			while (tryAgain++ < BioStarScannersV2.SDKRetriesMax)
			{
				resInt = (BS2ErrorCode)API.BS2_GetUserList(sdkContext, deviceID, out hGlobalUserID, out deviceUserIDCount, f);
				logMe(deviceID, (tryAgain - 1) + "x BS2_GetUserList = " + resInt);
				if (resInt == BS2ErrorCode.BS_SDK_SUCCESS) { break; }
				Sleep2(BioStarScannersV2.SDKRetriesTimeout);
			}
			if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				API.BS2_DisconnectDevice(sdkContext, deviceID);
				Marshal.FreeHGlobal(userIDPtrMAX);
				API.BS2_ReleaseObject(hGlobalUserID);
				return ErrorMessage((int)resInt, "Can't get User List for [" + deviceID + "]");
			}
			IntPtr _IntPtr = hGlobalUserID;
			for (uint i = 0U; i < deviceUserIDCount; i += 1U)
			{
				// Each ID occupies BS2_USER_ID_SIZE bytes in the SDK block; reading a fixed width
				// and trimming zero bytes yields the text of one ID.
				string s2 = Marshal.PtrToStringAnsi(_IntPtr, BS2Environment.BS2_USER_ID_SIZE).TrimEnd(new char[]
				{
										'\0'
				});
				_IntPtr = _IntPtr + BS2Environment.BS2_USER_ID_SIZE;
				// Integer division drops the last digit, so "12340" and "12341" both give 1234 and
				// only the first is kept; a non-numeric ID makes Convert.ToInt64 throw.
				id = Convert.ToInt64(s2) / 10L;
				if (!userIds.Contains(id.ToString()))
				{
					userIds.Add(id.ToString());
				}
			}
			Marshal.FreeHGlobal(userIDPtrMAX);
			API.BS2_ReleaseObject(hGlobalUserID);
			return string.Join(";", userIds.ToArray());
		}

		/// <summary>
		/// Like DeviceGetUserIds but keeps each ID's numeric value unchanged and every entry,
		/// joined with ','; getCards and Upload split on that comma.
		/// </summary>
		public string DeviceGetUserIdsAsTheyAre(uint deviceID)
		{
			List<string> userIds = new List<string>();
			long id = 0L;
			IntPtr hGlobalUserID = IntPtr.Zero;
			uint deviceUserIDCount = 0U;
			IntPtr userIDPtrMAX = Marshal.AllocHGlobal(3200);
			API.IsAcceptableUserID f = null;
			int tryAgain = 0;
			BS2ErrorCode resInt = default(BS2ErrorCode);
			while (tryAgain++ < BioStarScannersV2.SDKRetriesMax)
			{
				resInt = (BS2ErrorCode)API.BS2_GetUserList(sdkContext, deviceID, out hGlobalUserID, out deviceUserIDCount, f);
				if (resInt == BS2ErrorCode.BS_SDK_SUCCESS) { break; }
				Sleep2(BioStarScannersV2.SDKRetriesTimeout);
			}
			if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				API.BS2_DisconnectDevice(sdkContext, deviceID);
				Marshal.FreeHGlobal(userIDPtrMAX);
				API.BS2_ReleaseObject(hGlobalUserID);
				return ErrorMessage((int)resInt, "Can't get User List for [" + deviceID + "]");
			}
			IntPtr _IntPtr = hGlobalUserID;
			for (uint i = 0U; i < deviceUserIDCount; i += 1U)
			{
				string s2 = Marshal.PtrToStringAnsi(_IntPtr, BS2Environment.BS2_USER_ID_SIZE).TrimEnd(new char[]
				{
										'\0'
				});
				_IntPtr = _IntPtr + BS2Environment.BS2_USER_ID_SIZE;
				// Parsing and printing back removes leading zeros, so "007" is returned as "7".
				id = Convert.ToInt64(s2);
				userIds.Add(id.ToString());
			}
			Marshal.FreeHGlobal(userIDPtrMAX);
			API.BS2_ReleaseObject(hGlobalUserID);
			return string.Join(",", userIds.ToArray());
		}

		/// <summary>
		/// Reports "userCount|fingerCount|id~fingers^id~fingers..." for the device at
		/// m_DeviceID[i]. The ID list is read once, then user records are fetched in pages of at
		/// most USER_PAGE_SIZE, reusing the same native ID array for each page.
		/// </summary>
		public string Device_GetInfo(int i)
		{
			int users_i = 0;
			int finger_i = 0;
			string users_infos = "";
			IntPtr hGlobalUserID = IntPtr.Zero;
			uint deviceUserIDCount = 0U;
			IntPtr userIDPtrMAX = Marshal.AllocHGlobal(3200);
			API.IsAcceptableUserID f = null;
			BS2ErrorCode resInt = (BS2ErrorCode)API.BS2_GetUserList(sdkContext, m_DeviceID[i], out hGlobalUserID, out deviceUserIDCount, f);
			if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				API.BS2_DisconnectDevice(sdkContext, m_DeviceID[i]);
				Marshal.FreeHGlobal(userIDPtrMAX);
				API.BS2_ReleaseObject(hGlobalUserID);
				return ErrorMessage((int)resInt, "Can't get User List for [" + m_DeviceID[i] + "]");
			}
			users_i = (int)deviceUserIDCount;
			IntPtr _IntPtr = hGlobalUserID;
			List<string> idLi = new List<string>();
			for (uint i2 = 0U; i2 < deviceUserIDCount; i2 += 1U)
			{
				string r2 = Marshal.PtrToStringAnsi(_IntPtr, BS2Environment.BS2_USER_ID_SIZE).TrimEnd(new char[]
				{
										'\0'
				});
				idLi.Add(r2);
				_IntPtr = _IntPtr + BS2Environment.BS2_USER_ID_SIZE;
			}

			uint no = (uint)idLi.Count;
			uint start = 0U;

			while (start < no)
			{
				// end is the size of this page; if USER_PAGE_SIZE were 100, 250 users would be
				// fetched as 100, 100 and 50.
				uint end = no - start;
				if (end > USER_PAGE_SIZE)
				{
					end = USER_PAGE_SIZE;
				}
				IntPtr _IntPtr2 = userIDPtrMAX;
				for (uint i2 = 0U; i2 < end; i2 += 1U)
				{
					byte[] userIDBytesFull = new byte[BS2Environment.BS2_USER_ID_SIZE];
					byte[] userIDBytes = System.Text.Encoding.ASCII.GetBytes(idLi[(int)(start + i2)]);
					// Zero-pads the ID to the fixed width before it is copied into the native
					// array.
					for (int k = userIDBytes.Length; k < BS2Environment.BS2_USER_ID_SIZE; k++)
					{
						userIDBytesFull[k] = 0;
					}
					Array.Copy(userIDBytes, userIDBytesFull, userIDBytes.Length);
					Marshal.Copy(userIDBytesFull, 0, _IntPtr2, BS2Environment.BS2_USER_ID_SIZE);
					_IntPtr2 = _IntPtr2 + BS2Environment.BS2_USER_ID_SIZE;
				}
				BS2UserFaceExBlob[] userPageBuffer = new BS2UserFaceExBlob[USER_PAGE_SIZE];

				resInt = (BS2ErrorCode)API.BS2_GetUserInfosFaceEx(sdkContext, m_DeviceID[i], userIDPtrMAX, end, userPageBuffer);
				if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
				{
					// A failed page stops paging; the user count is still returned with "error
					// users" in place of the details.
					users_infos = "error users";
					break;
				}
				for (int j = 0; j < end; j++)
				{
					string userID = System.Text.Encoding.ASCII.GetString(userPageBuffer[j].user.userID).TrimEnd(new char[]
					{
						'\0'
					});
					users_infos = users_infos + (users_infos == "" ? "" : "^") + userID + "~" + userPageBuffer[j].user.numFingers;
					if (userPageBuffer[j].user.numCards > 0)
					{
						// Each SDK-owned object is released and its pointer zeroed once its count
						// has been read, since only counts go into the result.
						API.BS2_ReleaseObject(userPageBuffer[j].cardObjs);
						userPageBuffer[j].cardObjs = IntPtr.Zero;
					}
					if (userPageBuffer[j].user.numFingers > 0)
					{
						finger_i = finger_i + userPageBuffer[j].user.numFingers;
						API.BS2_ReleaseObject(userPageBuffer[j].fingerObjs);
						userPageBuffer[j].fingerObjs = IntPtr.Zero;
					}
					if (userPageBuffer[j].user.numFaces > 0)
					{
						API.BS2_ReleaseObject(userPageBuffer[j].faceObjs);
						userPageBuffer[j].faceObjs = IntPtr.Zero;
						if (userPageBuffer[j].faceExObjs != IntPtr.Zero)
							API.BS2_ReleaseObject(userPageBuffer[j].faceExObjs);
						userPageBuffer[j].faceExObjs = IntPtr.Zero;
					}
				}
				start += end;
			}
			Marshal.FreeHGlobal(userIDPtrMAX);
			API.BS2_ReleaseObject(hGlobalUserID);
			return (users_i + "|" + finger_i + "|" + users_infos);
		}

		public String Device_ClearAll_Logs(uint i, uint deviceID)
		{
			return Device_ClearAll_Logs(i, deviceID, 0);
		}
		/// <summary>
		/// Connects if needed and clears the device's whole log with BS2_ClearLog; the count
		/// argument is not consulted. Returns an empty string on success.
		/// </summary>
		public String Device_ClearAll_Logs(uint ii, uint deviceID, int logCount)
		{
			int i = -1;
			string explainError = Device_ConnectIfNecessary(deviceID, out i);
			if (explainError != "") { return "Device_ClearAll_Logs::" + explainError; }
			BS2ErrorCode resInt = (BS2ErrorCode)API.BS2_ClearLog(sdkContext, deviceID);
			if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				return ErrorMessage((int)resInt, "Cannot delete log records");
			}
			return "";
		}
		/// <summary>
		/// Delegates to Device_ClearAll_Logs, so it also clears the entire log.
		/// </summary>
		public string Device_Clear_Logs(uint ii, uint deviceID, int logCount)
		{
			return Device_ClearAll_Logs(ii, deviceID, 0);
		}

		/// <summary>
		/// Returns as text how many log records BS2_GetLog hands back when read from event ID 0
		/// with a limit of 0. The device is first connected if needed and given focus.
		/// </summary>
		public string Device_CountLogs(uint ii, uint deviceID)
		{
			uint startEventId = 0U;
			uint maximumLogCountCanBeReceiveAtOnce = 0U;
			IntPtr logsPtr = IntPtr.Zero;
			uint logCount = 0U;
			int i = -1;
			string explainError = Device_ConnectIfNecessary(deviceID, out i);
			if (explainError != "") { return "Device_CountLogs::" + explainError; }
			SetDevice_Focus((uint)i);
			logsPtr = IntPtr.Zero;
			BS2ErrorCode resInt = (BS2ErrorCode)API.BS2_GetLog(sdkContext, deviceID, startEventId, maximumLogCountCanBeReceiveAtOnce, out logsPtr, out logCount);
			if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				return ErrorMessage((int)resInt, "Cannot read log count");
			}
			// The SDK buffer is released only when records came back.
			if (logCount > 0) { API.BS2_ReleaseObject(logsPtr); }
			return logCount.ToString();
		}
		/// <summary>
		/// Same as Device_CountLogs but starts reading from lastEventId, giving the number of
		/// records counted from that event.
		/// </summary>
		public string Device_CountLogsSinceEventId(uint ii, uint deviceID, uint lastEventId)
		{
			uint maximumLogCountCanBeReceiveAtOnce = 0U;
			IntPtr logsPtr = IntPtr.Zero;
			uint logCount = 0U;
			int i = -1;
			string explainError = Device_ConnectIfNecessary(deviceID, out i);
			if (explainError != "") { return "Device_CountLogs::" + explainError; }
			SetDevice_Focus((uint)i);
			logsPtr = IntPtr.Zero;
			BS2ErrorCode resInt = (BS2ErrorCode)API.BS2_GetLog(sdkContext, deviceID, lastEventId, maximumLogCountCanBeReceiveAtOnce, out logsPtr, out logCount);
			if (resInt != BS2ErrorCode.BS_SDK_SUCCESS)
			{
				return ErrorMessage((int)resInt, "Cannot read log count");
			}
			if (logCount > 0) { API.BS2_ReleaseObject(logsPtr); }
			return logCount.ToString();
		}

		/// <summary>
		/// Reads logs with start-time arguments of 0 and no filter flag, and drops the page and log
		/// counts that Device_ReadLogs_ByStartTime reports.
		/// </summary>
		public String Device_ReadLogs(uint ii, uint deviceID)
		{
			int pageCount = 0;
			int logCount = 0;

			return Device_ReadLogs_ByStartTime(ii, deviceID, 0, 0, false, out pageCount, out logCount);
		}
	}


}
