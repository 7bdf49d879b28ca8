/*
 * Tests drive one BioStarScanners object through its string-returning calls, where an empty string
 * means success and other results are compared word for word. Each test first connects to one
 * terminal and wipes it through Focus. It then enrols users through Enrol, always with the same
 * fingerprint bytes, uploads them, and reads back ids, counts, schedules, groups, logs or IP
 * settings. Test parallelism is switched off for the whole assembly, so tests run one after
 * another against terminal state they share, and the library is initialised again before each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using ElbeTra;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Rules and error paths inside ElbeTra.BioStarScanners, on the SDK 1 terminals of stubs/devices.txt.
public class ElbeTraTests
{
    /// <summary>
    /// xUnit builds a new test-class instance for each test, so every test gets its own scanners
    /// object and its own initialisation call.
    /// </summary>
    private readonly BioStarScanners scanners = new BioStarScanners();
    /// <summary>
    /// Read once from finger1.bin in the working directory; Enrol passes the same Base64 text as
    /// both template arguments.
    /// </summary>
    private static readonly string finger = Convert.ToBase64String(File.ReadAllBytes("finger1.bin"));

    public ElbeTraTests()
    {
        Assert.Equal("", scanners.Initialise_BSSDK());
    }

    /// <summary>
    /// The address comes from the id, port 1470: 5001 - 4990 = 11 gives 127.0.0.11. Device_Clear
    /// then empties the terminal, so nothing from an earlier test is counted.
    /// </summary>
    private void Focus(uint deviceID)
    {
        Assert.Equal("", scanners.SearchDevice_ByIP2("127.0.0." + (deviceID - 4990), 1470, deviceID, true));
        Assert.Equal("", scanners.Device_Clear(deviceID));
    }

    /// <summary>
    /// Enrols with a fixed password, validity period and access group "1", varying only the user
    /// id, finger count and card; it returns "" when the user is accepted.
    /// </summary>
    private string Enrol(uint deviceID, uint userID, int fingers, string cardID)
    {
        return scanners.AllDevices_AddTemplate(deviceID.ToString(), finger, finger, userID, "User " + userID, "pw", fingers, 0, 0, 0, 0,
            "01/01/2024", "31/12/2030", 0, 0, 0, "1", 0, cardID, "0");
    }

    [Fact]
    public void TimeScheduleDetailsAreWrittenAndReadBack()
    {
        Focus(5001);
        // Ranges are written as day^from-to, with commas between several ranges of one day and "|"
        // between days. The call returns the entry's index on the terminal: 1 here, then 2 for the
        // next one.
        Assert.Equal("1", scanners.Device_Add_AG_TS(7, 3, 5001, "Staff", "Office hours", "1^08:00-12:00,13:00-17:30|7^10:00-11:00"));
        Assert.Equal("2", scanners.Device_Add_AG_TS(8, 4, 5001, "Guests", "Mornings", "3^08:00-10:00"));

        // Read back, the entries follow the count "2|" and are joined by "~~^~~". Day 1 reads as
        // Mon and day 7 as Hol1, and times lose their leading zeros, so 08:00 becomes 8:0.
        Assert.Equal("2|1^^7#Office hours^^Mon (8:0-12:0, 13:0-17:30) Hol1 (10:0-11:0)~~^~~2^^8#Mornings^^Wed (8:0-10:0)",
            scanners.Collect_All_TS(5001));
        // Each group reads as groupId_scheduleId#name followed by deviceId-index, for example
        // 3_7#Staff at 5001-1.
        Assert.Equal("2|1^^3_7#Staff^^5001-1~~^~~2^^4_8#Guests^^5001-2", scanners.Collect_All_AG(5001));

        // Collected entries are found again by their own ids: adding them again keeps their index.
        Assert.Equal("1", scanners.Device_Add_AG_TS(7, 3, 5001, "Staff", "Office hours", "2^09:00-10:00"));
        // Index 1 now holds only the Tuesday range, so the days written earlier were replaced
        // rather than merged.
        Assert.StartsWith("2|1^^7#Office hours^^Tue (9:0-10:0)~~^~~", scanners.Collect_All_TS(5001));

        // The special schedules need none on the device: the group takes 253 (no access) or 254 (always).
        Assert.Equal("3", scanners.Device_Add_AG_TS(9, 5, 5001, "Nobody No Access", "No Timeschedule", ""));
        Assert.Equal("4", scanners.Device_Add_AG_TS(10, 6, 5001, "All Full Access", "Access 24/7", ""));
        // The calls still return 3 and 4, but Collect_All_AG lists these groups under indexes 253
        // and 254 of terminal 5001.
        Assert.EndsWith("~~^~~253^^5_9#Nobody No Access^^5001-253~~^~~254^^6_10#All Full Access^^5001-254", scanners.Collect_All_AG(5001));
    }

    /// <summary>
    /// The counts read users*****fingers: two users, with 1 + 2 enrolled fingers giving 3.
    /// </summary>
    [Theory]
    [InlineData(5001u, "2*****3")]   // BioEntry Plus: BEUserHdr
    [InlineData(5002u, "2*****3")]   // BioStation: BSUserHdrEx
    [InlineData(5004u, "2*****3")]   // BioStation T2: BS2UserHdr
    [InlineData(5005u, "-1*****-1")] // X-Station: XSUserHdr, which the counts don't cover
    public void EnrolledUsersAreListedByTheirIdOverTenPerDeviceType(uint deviceID, string counts)
    {
        Focus(deviceID);
        Assert.Equal("", Enrol(deviceID, 10, 1, "1A"));
        Assert.Equal("", Enrol(deviceID, 21, 2, "1B"));
        // The number after the status is the count of users sent.
        Assert.StartsWith("BS_SDK_SUCCESS;2;", scanners.Upload(deviceID));
        // Listed ids are the enrolled id divided by ten with the remainder dropped: 10 gives 1,
        // and 21 gives 2.
        Assert.Equal("1;2", scanners.DeviceGetUserIds(deviceID));
        Assert.Equal(counts, scanners.Device_Count_Elements(deviceID));
    }

    [Theory]
    [InlineData(5001u)]
    [InlineData(5002u)]
    public void DuressCardUsersAreSentApart(uint deviceID)
    {
        Focus(deviceID);
        // A card written as duress*1*hex is sent on its own path. In the upload result, the first
        // count and the trailing count each hold one user.
        Assert.Equal("", Enrol(deviceID, 30, 1, "duress*1*C0DE"));
        Assert.Equal("", Enrol(deviceID, 40, 1, "C0DF"));
        Assert.Equal("BS_SDK_SUCCESS;1;Users_Clear: Deleting 0 users ;1", scanners.Upload(deviceID));
        Assert.Equal("3;4", scanners.DeviceGetUserIds(deviceID));
    }

    [Fact]
    public void UsersMarkedForClearingGoWithTheirTenIdsAtUpload()
    {
        Focus(5002);
        // Enrolled 10 and 19 both list as id 1, so after this upload the terminal holds ids 1 and
        // 2.
        Enrol(5002, 10, 1, "");
        Enrol(5002, 19, 1, "");
        Enrol(5002, 20, 1, "");
        scanners.Upload(5002);

        // Clearing only marks id 1; it leaves the terminal when the next upload runs, which
        // reports one user deleted and leaves id 2.
        scanners.User_Clear(5002, 1);
        Assert.Equal("BS_SDK_SUCCESS;0;Users_Clear: Deleting 1 users ;0", scanners.Upload(5002));
        Assert.Equal("2", scanners.DeviceGetUserIds(5002));
    }

    [Fact]
    public void FaceScannedAtAFaceStationEnrolsAUser()
    {
        Focus(5003);
        // The face comes back as text with quoted hex fields.
        string face = scanners.Device_ReadFace(5003);
        // field cuts out the text after "name":" up to the next quote and turns each pair of hex
        // digits into a byte before Base64 encoding, so "0AFF" gives the bytes 0x0A and 0xFF,
        // which encode as "Cv8=".
        Func<string, string> field = name =>
        {
            string hex = face.Split(new[] { "\"" + name + "\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
            return Convert.ToBase64String(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());
        };
        Assert.Equal("", scanners.AllDevices_AddFaceTemplate("5003", 1, 1, field("templateHeader"), field("imageData"), field("faceTemplate"),
            "", "", "", "", "", "", "", "", "", "", "", "", 50, "Eve", "pw", 0, 0, "01/01/2024", "31/12/2030", 0, "1", 0, "C0FFEE", "0"));
        // User 50 lists as id 5, by the same division by ten.
        Assert.Equal("5", scanners.DeviceGetUserIds(5003));
        Assert.Equal("1*****1", scanners.Device_Count_Elements(5003));
    }

    [Fact]
    public void LogsHoldWhatTheTerminalDidUntilCleared()
    {
        Focus(5004);
        // The result is not checked here, because the only aim is an empty log before the two
        // actions below.
        scanners.Device_ClearAll_Logs(0, 5004);
        // Writing the time adds a "Set Time" entry, and the card read that times out adds a
        // "Timeout" entry, so two entries are expected.
        Assert.Equal("", scanners.Device_WriteTime(5004, "01-02-2030 10:11:12"));
        Assert.StartsWith("ERROR [-205]", scanners.Device_ReadCard(5004));   // nothing presented: timed out
        Assert.Equal("2", scanners.Device_CountLogs(0, 5004));
        string[] logs = scanners.Device_ReadLogs(0, 5004).Split('|');
        // Entries are split on "|" and their fields on "^^". Only the prefix "10:11:1" is
        // compared, so the stamp may run up to seven seconds past the time written.
        Assert.StartsWith("01-02-2030 10:11:1", logs[0]);
        Assert.EndsWith("^^0^^Set Time^^IN^^5004", logs[0]);
        Assert.EndsWith("^^0^^Timeout^^IN^^5004", logs[1]);

        Assert.Equal("", scanners.Device_ClearAll_Logs(0, 5004));
        Assert.Equal("0", scanners.Device_CountLogs(0, 5004));
        Assert.Equal("", scanners.Device_ClearAll_Logs(0, 5004));   // nothing left to clear is no error
    }

    [Fact]
    public void IpConfigIsReadInTheFormatOfEachDeviceType()
    {
        // No Focus call here; the LAN search alone lets the IP settings of several terminals be
        // read.
        scanners.SearchDevice_InLAN();
        Assert.Equal("127.0.0.11^^255.0.0.0^^1470", scanners.Device_GetIPInfo(0, 5001));   // BEConfigData
        Assert.Equal("127.0.0.16^^255.0.0.0^^1470", scanners.Device_GetIPInfo(0, 5006));   // BEConfigDataBLN
        Assert.Equal("127.0.0.12^^255.0.0.0^^1470", scanners.Device_GetIPInfo(0, 5002));   // BSIPConfig
        Assert.Equal("", scanners.CloseInternalUDP());
        // Once the internal UDP channel is closed, the same query fails, so IP reads depend on the
        // channel the search opened.
        Assert.StartsWith("ERROR", scanners.Device_GetIPInfo(0, 5001));
    }

    [Fact]
    public void ATerminalAnsweringAnotherIdIsRefused()
    {
        Assert.Equal("Different device ID: 9999<>5003", scanners.SearchDevice_ByIP2("127.0.0.13", 1470, 9999, true));
        // Id 7777 was never connected, and the error names both the calling method and
        // Device_GetIndex.
        Assert.Equal("DeviceGetUserIds::ERROR [-1]: Device_GetIndex: Can't connect to [7777]", scanners.DeviceGetUserIds(7777));
    }

    [Fact]
    public void NeitherLibraryIsMadeSafeForUntrustedScripts()
    {
        // dynamic lets the same calls reach both library classes without a shared type; the
        // interface GUID of IObjectSafety is passed as the iid.
        foreach (dynamic control in new object[] { scanners, new EvreRio.BioStarScannersV2() })
        {
            Guid iid = typeof(IObjectSafety).GUID;
            int supported, enabled;
            control.GetInterfaceSafetyOptions(ref iid, out supported, out enabled);
            Assert.Equal(0, enabled);
            // The set call's return value is cast to int and must be nonzero, the enabled options
            // having already read back as 0.
            Assert.NotEqual(0, (int)control.SetInterfaceSafetyOptions(ref iid, 1, 1));
        }
    }

    [Fact]
    public void AnUnknownAddressFailsAfterRetries()
    {
        Assert.Equal("ERROR [-201]: SearchDevice_ByIP: Can't open the communication channel at 127.0.0.99:1470",
            scanners.SearchDevice_ByIP2("127.0.0.99", 1470, 0, true));
    }

    [Fact]
    public void AFailedScanDropsTheConnection()
    {
        Focus(5003);
        Assert.Equal("ERROR [-205]: Cannot read the finger", scanners.Device_ReadFinger(5003));
        // After the failed finger read returns -205, Device_IsConnected reports -1, so the next
        // call has to connect again.
        Assert.Equal(-1, scanners.Device_IsConnected(5003));
    }
}
