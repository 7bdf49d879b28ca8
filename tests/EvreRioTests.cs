/*
 * Tests drive one BioStarScannersV2 object, connecting each test's terminal on port 51211 and
 * wiping it through Focus before enrolling users with the same fingerprint bytes. Besides the
 * string calls, some tests read raw user records through the static API calls, and build the
 * expected card text with the class's own createCard and ByteArrayToString helpers. Covered are
 * how schedules, groups and access levels relate, cards and extra cards, the access group field,
 * operators, faces, a slave reached through its master, reconnecting, and refused terminals. Test
 * parallelism is switched off for the assembly, so these tests also run one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EvreRio;
using Xunit;

// Rules and error paths inside EvreRio.BioStarScannersV2, on the SDK 2 terminals of stubs/devices.txt.
public class EvreRioTests
{
    /// <summary>
    /// A new instance for each test, as xUnit builds one test-class object per test.
    /// </summary>
    private readonly BioStarScannersV2 scanners = new BioStarScannersV2();
    private static readonly string finger = Convert.ToBase64String(File.ReadAllBytes("finger1.bin"));

    public EvreRioTests()
    {
        Assert.Equal("", scanners.Initialise_BSSDK());
    }

    /// <summary>
    /// The address comes from the id: 6001 - 5980 = 21 gives 127.0.0.21.
    /// </summary>
    private void Focus(uint deviceID)
    {
        Assert.Equal("", scanners.SearchDevice_ByIP2("127.0.0." + (deviceID - 5980), 51211, deviceID, true));
        Assert.Equal("", scanners.Device_Clear(deviceID));
    }

    /// <summary>
    /// Enrols one finger with no second template and no password, with the admin level and access
    /// group given by the caller.
    /// </summary>
    private string Enrol(uint deviceID, uint userID, int adminLevel, string accessGroup, string cardID)
    {
        return scanners.AllDevices_AddTemplate(deviceID.ToString(), finger, "", userID, "User " + userID, "", 1, 0, 0, adminLevel, 0,
            "01/01/2024", "31/12/2030", 0, 0, 0, accessGroup, 1, cardID, "0");
    }

    [Fact]
    public void ScheduleDetailsBecomePeriodsReadBackByDay()
    {
        Focus(6001);
        // On these terminals the first index returned is 2, and the next entry gets 3.
        Assert.Equal("2", scanners.Device_Add_AG_TS(7, 3, 6001, "Staff", "Office hours", "1^08:00-12:00,13:00-17:30|2^09:00-17:00", 1, "2", "0", 5, ""));
        Assert.Equal("3", scanners.Device_Add_AG_TS(8, 4, 6001, "Guests", "Mornings", "3^08:00-10:00", 1, "2", "0", 5, ""));

        // Unlike the SDK 1 library, times keep their two-digit form, so 08:00 stays 08:00.
        Assert.Equal("2|2^^7#Office hours^^Mon (08:00-12:00, 13:00-17:30) Tue (09:00-17:00)~~^~~3^^8#Mornings^^Wed (08:00-10:00)",
            scanners.Collect_All_TS(6001));
        // No deviceId-index part follows the group here; the entry ends right after "^^".
        Assert.Equal("2|2^^3_7#Staff^^~~^~~3^^4_8#Guests^^", scanners.Collect_All_AG(6001));
        // group -> access level (schedule * 1000 + group) -> schedule
        Assert.Equal("\r\nAG:2[2;3_7#Staff;2003][3;4_8#Guests;3004] \r\nAL:2[2003;Office hours;2][3004;Mornings;3] \r\nTS:2[2;7#Office hours][3;8#Mornings]",
            scanners.logDeviceContent(6001, ""));
        Assert.Equal("", scanners.Device_OpenDoor(6001, 0, true));   // the group's door
    }

    [Fact]
    public void ACardReadIsTheCardThatCreateCardEnrols()
    {
        Focus(6001);
        // The read comes back as card|type.
        string[] read = scanners.Device_ReadCard(6001).Split('|');
        Assert.Equal(new[] { "00C0DE01", "0" }, read);

        Assert.Equal("", Enrol(6001, 10, 0, "", read[0]));
        Assert.StartsWith("BS_SDK_SUCCESS;1;", scanners.Upload(6001));
        // getCards lists each card as <br>, the hex of createCard(card, type), " => " and the user
        // id, which here appears undivided as 10.
        Assert.Equal("<br>" + BioStarScannersV2.ByteArrayToString(BioStarScannersV2.createCard(read[0], read[1])) + " => 10<br>", scanners.getCards(6001));
    }

    [Fact]
    public void TheAccessGroupFieldIsFourHexGroupsWithoutFF()
    {
        Focus(6001);
        // "0AFF02FF" splits into 0A, FF, 02 and FF. The FF groups are dropped, leaving the ids 10
        // and 2 followed by 0, while "1" gives 1 then 0.
        Enrol(6001, 10, 0, "0AFF02FF", "0");
        Enrol(6001, 20, 0, "1", "0");
        scanners.Upload(6001);

        IntPtr context = API.BS2_AllocateContext();
        // The 64-byte buffer holds two 32-byte ASCII ids, each padded with zeros: "10" plus 30
        // zero bytes, then "20" plus 30.
        IntPtr ids = Marshal.AllocHGlobal(64);
        Marshal.Copy(Encoding.ASCII.GetBytes("10").Concat(new byte[30]).Concat(Encoding.ASCII.GetBytes("20")).Concat(new byte[30]).ToArray(), 0, ids, 64);
        var users = new BS2UserFaceExBlob[2];
        // The call returns 1 here when both records are read into users.
        Assert.Equal(1, API.BS2_GetUserInfosFaceEx(context, 6001, ids, 2, users));
        Assert.Equal(new uint[] { 10, 2, 0 }, users[0].accessGroupId.Take(3));
        Assert.Equal(new uint[] { 1, 0 }, users[1].accessGroupId.Take(2));
    }

    [Fact]
    public void AUserAddedAgainGetsAFingerAfterAnExtraCardOnly()
    {
        Focus(6001);
        // The first call gives user 30 only the extra card "E30" and no finger templates. The
        // Enrol call after it adds the finger, and the count then shows one user with one finger.
        Assert.Equal("", scanners.AllDevices_AddTemplate_ExtraCards("6001", "", "", 30, "User 30", "", 0, 0, 0, 0, 0,
            "01/01/2024", "31/12/2030", 0, 0, 0, "", 1, "0", "0", "E30"));
        Assert.Equal("", Enrol(6001, 30, 0, "", "0"));
        Assert.StartsWith("BS_SDK_SUCCESS;1;", scanners.Upload(6001));
        Assert.Equal("1*****1", scanners.Device_Count_Elements(6001));
        Assert.Equal("<br>" + BioStarScannersV2.ByteArrayToString(BioStarScannersV2.createCard("E30", "0")) + " => 30<br>", scanners.getCards(6001));
    }

    [Fact]
    public void ACardHeldByAnotherUserRefusesTheUpload()
    {
        Focus(6001);
        Enrol(6001, 10, 0, "", "1A2B");
        scanners.Upload(6001);

        // User 50 gets card 1A2B, which user 10 already holds on the terminal.
        Enrol(6001, 50, 0, "", "1A2B");
        // The upload is refused with text naming both users, and user 50 never arrives, so the
        // only id listed is 1, from user 10.
        Assert.Equal("BS_SDK_ERROR_DUPLICATE_CARD Can not sync user 50 because his card is currently assigned to user 10, please One-Sync user 10 first;1;Users_Clear: Deleting 0 users ",
            scanners.Upload(6001));
        Assert.Equal("1", scanners.DeviceGetUserIds(6001));
    }

    [Theory]
    [InlineData(6001u)]   // firmware with 10 operators: the auth config
    [InlineData(6004u)]   // firmware with 1000 operators: operator levels
    public void AdministratorsBecomeOperatorsAtUpload(uint deviceID)
    {
        Focus(deviceID);
        // Users 110 and 130 have admin level 1, and 120 has level 0. Only the first two come back
        // as operators, listed by their ids divided by ten as "11, 13", on both firmware kinds.
        Enrol(deviceID, 110, 1, "", "0");
        Enrol(deviceID, 120, 0, "", "0");
        Enrol(deviceID, 130, 1, "", "0");
        Assert.StartsWith("BS_SDK_SUCCESS;3;", scanners.Upload(deviceID));
        Assert.Equal("11, 13", scanners.GetAuthConfigOperators(deviceID));
    }

    [Theory]
    [InlineData(6002u, "numOfTemplate:2,imageLen:0")]    // visual face: BS2FaceExWarped
    [InlineData(6003u, "numOfTemplate:25,imageLen:0")]   // face: BS2Face
    public void AScannedFaceEnrolsByTheTerminalsFaceFormat(uint deviceID, string metainfo)
    {
        Focus(deviceID);
        // The metainfo text is read from the scan and passed on as the template header, and field
        // decodes the hex fields as in the SDK 1 tests.
        string face = scanners.Device_ReadFace(deviceID);
        Func<string, string> field = name =>
        {
            string hex = face.Split(new[] { "\"" + name + "\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
            return Convert.ToBase64String(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());
        };
        Assert.Contains("\"metainfo\":\"" + metainfo + "\"", face);
        Func<uint, string, string> addFace = (userID, image) => scanners.AllDevices_AddFaceTemplate(deviceID.ToString(), 1, 1, metainfo, image, field("faceTemplate"),
            "", "", "", "", "", "", "", "", "", "", "", "", userID, "Eve", "", 0, 0, "01/01/2024", "31/12/2030", 0, "", 0, "0", "0");
        Assert.Equal("", addFace(50, field("imageData")));
        // 400 Base64 characters hold 400 / 4 * 3 = 300 bytes of the image.
        Assert.Equal("", addFace(60, field("imageData").Substring(0, 400)));   // an image shorter than the largest
        Assert.Equal("", Enrol(deviceID, 50, 0, "", "0"));   // the same user again, with no face: the face stays
        // Users 50 and 60 are sent, so the count after the status is 2, and each of them keeps a
        // face.
        Assert.StartsWith("BS_SDK_SUCCESS;2;", scanners.Upload(deviceID));
        Assert.Equal("2*****2", scanners.Device_Count_Elements(deviceID));
    }

    [Fact]
    public void ASlaveIsReachedThroughItsMaster()
    {
        Assert.Equal("", scanners.SearchDevice_ByIP2_Master("127.0.0.24", 51211, 6004, true));
        Assert.Equal("1", scanners.slaveIsConnected(6005));
        // The slave is listed as id^^type.
        Assert.Equal("6005^^IO_MODULE", scanners.searchSlave(6004, true));
        Assert.Equal("2", scanners.Device_Add_AG_TS(9, 5, 6005, "Night", "Nights", "0^20:00-23:59", 1, "3", "1", 10, ""));
        Assert.Equal("", scanners.Device_OpenDoor(6004, 6005, true));
        // Terminal 6001 is not a slave of 6004, so opening a door through 6004 fails with -208.
        Assert.StartsWith("ERROR [-208]", scanners.Device_OpenDoor(6004, 6001, true));   // no such door
    }

    [Fact]
    public void ADeviceConnectedAgainCanBeDisconnected()
    {
        Assert.Equal("", scanners.SearchDevice_ByIP2("127.0.0.21", 51211, 6001, true));
        Assert.Equal("", scanners.Device_Disconnect(6001));
        // Reading the time after a disconnect connects again and returns a 19-character stamp; the
        // second disconnect must then succeed as well.
        Assert.Equal(19, scanners.Device_ReadTime(6001).Length);   // connects again
        Assert.Equal("", scanners.Device_Disconnect(6001));
    }

    [Fact]
    public void UnknownTerminalsAreRefused()
    {
        // SDK 2 errors carry an "ERROR [code]:" prefix that the SDK 1 mismatch text lacks, and an
        // unreachable address or unknown id each has its own code.
        Assert.Equal("ERROR [1]: Different device ID: 9999<>6001", scanners.SearchDevice_ByIP2("127.0.0.21", 51211, 9999, true));
        Assert.Equal("ERROR [-201]: Can't get DEVICE ID for IP=127.0.0.99", scanners.SearchDevice_ByIP2("127.0.0.99", 51211, 0, true));
        Assert.Equal("ERROR [-203]: Can't get User List for [7777]", scanners.DeviceGetUserIds(7777));
    }
}
