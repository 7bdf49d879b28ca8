/*
 * Starts the agent's HTTP server once on a background thread, then posts form-encoded requests to
 * it as a client would and compares the text it answers. Each test picks a simulated terminal by
 * address and device ID, and most first search and clear it through Focus so that users, groups
 * and logs left by earlier tests do not change the answers. All tests share the one server and the
 * terminals behind it, whose contents persist between calls. No call can succeed until the static
 * constructor has seen the server answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

// The agent's jobs, each a request to APIAgent's start (Program.Serve) as a client sends it.
public class APIAgentTests
{
    /// <summary>
    /// Every call posts to this address with the method name appended as the path.
    /// </summary>
    private const string Prefix = "http://localhost:8797/";
    /// <summary>
    /// Fingerprint template enrolled by Enrol and written to the smart card, already escaped for a
    /// form body.
    /// </summary>
    private static readonly string finger = Base64(File.ReadAllBytes("finger1.bin"));

    private static string Base64(byte[] data)
    {
        // The form body is URL-decoded, so a raw + would arrive as a space; for example "ab+/=" is
        // sent as "ab%2B%2F%3D".
        return Convert.ToBase64String(data).Replace("+", "%2B").Replace("/", "%2F").Replace("=", "%3D");
    }

    static APIAgentTests()
    {
        // A background thread does not keep the test process alive. The loop waits at most 50 ×
        // 100 ms, about five seconds, and then goes on regardless, so a server that never starts
        // shows up as failing calls.
        new Thread(() => APIAgent.Program.Serve(Prefix)) { IsBackground = true }.Start();
        for (int i = 0; i < 50 && !Listening(); i++)
            Thread.Sleep(100);
    }

    private static bool Listening()
    {
        // A WebException, such as a refused connection, means the server is not listening yet; any
        // other exception propagates.
        try { return Call("getVersion", "") != null; }
        catch (WebException) { return false; }
    }

    private static string Call(string method, string form, string query = "")
    {
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
            // The body is sent as ASCII and the answer read as UTF-8; trailing NUL characters are
            // trimmed so a zero-padded answer compares as plain text.
            return Encoding.UTF8.GetString(client.UploadData(Prefix + method + query, Encoding.ASCII.GetBytes(form))).TrimEnd('\0');
        }
    }

    // A terminal of each SDK with a card and a finger to present, and one with a face.
    private static string Terminal(string module, bool face = false)
    {
        // SDK 1 terminals listen on port 1470, at .12 with DID 5002 or, for a face, at .13 with
        // DID 5003; SDK 2 terminals listen on port 51211, at .21 with DID 6001 or .22 with DID
        // 6002.
        if (module == "SUPREMA")
            return "moduletype=SUPREMA&ip=127.0.0." + (face ? 13 : 12) + "&port=1470&DID=" + (face ? 5003 : 5002) + "&setFocus=true";
        return "moduletype=SUPREMA_SDK2&ip=127.0.0." + (face ? 22 : 21) + "&port=51211&DID=" + (face ? 6002 : 6001) + "&setFocus=true";
    }

    private static string Focus(string module, bool face = false)
    {
        string t = Terminal(module, face);
        // An empty answer is the agent's success; the returned form is reused by every later call
        // of the test.
        Assert.Equal("", Call("SearchDevice_ByIP2", t));
        Assert.Equal("", Call("Device_Clear", t));
        return t;
    }

    private static string Enrol(string t, string method, int userID, int adminLevel)
    {
        // Takes the value after "DID=", e.g. "5002", and sends it as the device list, so the user
        // goes to this terminal alone; the user ID also builds the name U10, card C10 and extra
        // card E10.
        string did = t.Split('&').First(p => p.StartsWith("DID=")).Substring(4);
        return Call(method, t + "&deviceslist=" + did + "&stemplateData1=" + finger + "&stemplateData2=&userID=" + userID + "&userName=U" + userID +
            "&userPwd=&fingerprints=1&fc1=0&fc2=0&adminLevel=" + adminLevel + "&securityLevel=0&sd=01/01/2024&ed=31/12/2030&duress1=0&duress2=0" +
            "&authMode=0&accessGroup=01FFFFFF&cardType=1&cardID=C" + userID + "&cardCustom=0&extraCards=E" + userID);
    }

    [Theory]
    [InlineData("SUPREMA", "BioStation^^127.0.0.12^^5002")]
    [InlineData("SUPREMA_SDK2", "Finger Terminal^^127.0.0.21^^6001")]
    public void FindsAndConnectsTerminals(string module, string listed)
    {
        string t = Terminal(module);
        Assert.Contains(listed, Call("SearchDevice_InLAN", t));
        Assert.Equal("", Call("SearchDevice_ByIP3", t + "&master_deviceID=0"));
        Assert.NotEqual("-1", Call("Device_GetIndex", t));
        // Any answer but "-1" counts as connected, and "-1" is the answer once the terminal has
        // been disconnected.
        Assert.NotEqual("-1", Call("Device_IsConnected", t));
        Assert.Equal("", Call("Device_Disconnect", t));
        Assert.Equal("-1", Call("Device_IsConnected", t));
        Assert.Equal("", Call("CloseInternalUDP", t));
    }

    [Fact]
    public void FindsTheSlavesOfAMaster()
    {
        // Master 6004 has the IO module 6005 as its slave. After initSlaveList the slave reads as
        // not connected until it is searched again with the master's ID.
        string master = "moduletype=SUPREMA_SDK2&ip=127.0.0.24&port=51211&DID=6004&setFocus=true";
        Assert.Equal("", Call("SearchDevice_ByIP2_Master", master));
        Assert.Equal("6005^^IO_MODULE", Call("searchSlave", master + "&returnDevicesList=true"));
        Assert.Equal("1", Call("slaveIsConnected", master + "&slaveId=6005"));
        Assert.Equal("", Call("initSlaveList", master));
        Assert.Equal("0", Call("slaveIsConnected", master + "&slaveId=6005"));
        Assert.Equal("", Call("SearchDevice_ByIP2_Slave", master.Replace("DID=6004", "DID=6005") + "&master_deviceID=6004"));
        Assert.Equal("1", Call("slaveIsConnected", master + "&slaveId=6005"));
    }

    [Theory]
    [InlineData("SUPREMA", "BEEF|0")]
    [InlineData("SUPREMA_SDK2", "00C0DE01|0")]
    public void ReadsACardAFingerAndAFace(string module, string card)
    {
        string t = Focus(module);
        Assert.Equal(card, Call("Device_ReadCard", t));
        // The expected prefix is the first eight bytes of the finger file as lowercase hex without
        // dashes, e.g. bytes 0A 1B give "0a1b"; the file expected differs by SDK.
        Assert.StartsWith(BitConverter.ToString(File.ReadAllBytes(module == "SUPREMA" ? "finger2.bin" : "finger1.bin"), 0, 8).Replace("-", "").ToLower(),
            Call("Device_ReadFinger", t));
        Assert.StartsWith("{\"faceTemplate\":\"", Call("Device_ReadFace", Focus(module, true)));
    }

    [Theory]
    [InlineData("SUPREMA", "AllDevices_AddTemplate", "2*****2")]
    [InlineData("SUPREMA_SDK2", "AllDevices_AddTemplate_ExtraCards", "2*****2")]
    public void EnrolsListsCountsAndDeletesUsers(string module, string enrol, string counts)
    {
        string t = Focus(module);
        Assert.Equal("", Enrol(t, "AllDevices_AddTemplate", 10, 0));
        Assert.Equal("", Enrol(t, enrol, 20, 0));
        // Turning DID= into deviceslist= makes this terminal's ID the device list that Upload
        // sends to.
        Assert.StartsWith("BS_SDK_SUCCESS;2;", Call("Upload", t.Replace("DID=", "deviceslist=")));
        Assert.Equal("1;2", Call("DeviceGetUserIds", t));
        Assert.Equal(counts, Call("Device_Count_Elements", t));

        // The IDs listed are the ones User_Clear takes: user_id=1 removes the first of the two
        // users.
        Assert.Equal("", Call("User_Clear", t + "&user_id=1"));
        Assert.Equal("", Call("Users_Clear", t));
        Assert.Equal("2", Call("DeviceGetUserIds", t));
        // Device_Clear empties the terminal, so the listing then answers the empty string.
        Assert.Equal("", Call("Device_Clear", t));
        Assert.Equal("", Call("DeviceGetUserIds", t));
    }

    [Theory]
    [InlineData("SUPREMA")]
    [InlineData("SUPREMA_SDK2")]
    public void EnrolsAScannedFace(string module)
    {
        string t = Focus(module, true);
        string face = Call("Device_ReadFace", t);
        // Takes the text between "name":" and the next quote in the JSON answer.
        Func<string, string> field = name => face.Split(new[] { "\"" + name + "\":\"" }, StringSplitOptions.None)[1].Split('"')[0];
        // Turns hex into bytes and escaped Base64; for example "0aff" becomes bytes 0x0A 0xFF and
        // then "Cv8%3D".
        Func<string, string> base64 = hex => Base64(Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray());
        // SDK 1 needs the header converted from hex, while the SDK 2 metainfo is passed on exactly
        // as the scan answered it.
        string header = module == "SUPREMA" ? base64(field("templateHeader")) : field("metainfo");
        Assert.Equal("", Call("AllDevices_AddFaceTemplate", t.Replace("DID=", "deviceslist=") + "&hasfaces=1&countfaces=1&header1=" + header +
            "&image1=" + base64(field("imageData")) + "&template1=" + base64(field("faceTemplate")) + "&header2=&image2=&template2=&header3=&image3=&template3=" +
            "&header4=&image4=&template4=&header5=&image5=&template5=&userID=60&userName=Face&userPwd=&adminLevel=0&securityLevel=0" +
            "&startDate=01/01/2024&expiryDate=31/12/2030&authMode=0&accessGroup=01FFFFFF&cardType=0&cardID=0&cardCustom=0"));
        // The upload's own answer is not checked; the user listing that follows shows whether the
        // face user arrived.
        Call("Upload", t.Replace("DID=", "deviceslist="));
        Assert.Equal("6", Call("DeviceGetUserIds", t));
    }

    [Theory]
    [InlineData("SUPREMA", "2|1^^7#Office^^Mon (8:0-12:0, 13:0-17:30)~~^~~2^^8#Mornings^^Wed (8:0-10:0)", "2|1^^3_7#Staff^^5002-1~~^~~2^^4_8#Guests^^5002-2")]
    [InlineData("SUPREMA_SDK2", "2|2^^7#Office^^Mon (08:00-12:00, 13:00-17:30)~~^~~3^^8#Mornings^^Wed (08:00-10:00)", "2|2^^3_7#Staff^^~~^~~3^^4_8#Guests^^")]
    public void AddsAndCollectsAccessGroupsAndTimeSchedules(string module, string schedules, string groups)
    {
        // Add_AG_TS takes deviceID rather than DID and needs the relay, exit button and lock
        // timeout settings. In tsDetails the number before ^ picks the day, as the expected
        // answers show: 1 lists as Mon and 3 as Wed.
        string t = Focus(module).Replace("DID=", "deviceID=") + "&relayActive=1&exit_button=2&exit_button_switch=0&auto_lock_timeout=5";
        Assert.NotEqual("0", Call("Device_Add_AG_TS", t + "&ts_id=7&g_id=3&groupName=Staff&tsName=Office&tsDetails=1^08:00-12:00,13:00-17:30"));
        Assert.NotEqual("0", Call("Device_Add_AG_TS", t + "&ts_id=8&g_id=4&groupName=Guests&tsName=Mornings&tsDetails=3^08:00-10:00"));
        // The collecting calls take the plain DID form again.
        t = Terminal(module);
        Assert.Equal(schedules, Call("Collect_All_TS", t));
        Assert.Equal(groups, Call("Collect_All_AG", t));
        // The per-index calls must answer exactly what the collecting calls answered for the same
        // terminal.
        string idx = "&idx=" + Call("Device_GetIndex", t);
        Assert.Equal(schedules, Call("Device_GetAll_TimeSchedules", t + idx));
        Assert.Equal(groups, Call("Device_GetAll_AccessGroups", t + idx));
    }

    [Fact]
    public void AddsAGroupForAMastersIoModuleAndListsTheGroups()
    {
        string master = "moduletype=SUPREMA_SDK2&ip=127.0.0.24&port=51211&DID=6004&setFocus=true";
        Assert.Equal("", Call("SearchDevice_ByIP2", master));
        Assert.Equal("", Call("Device_Clear", master));
        // io_serial_number names the master's slave 6005, so the group is added for the master's
        // IO module.
        Assert.Equal("2", Call("Device_Add_AG_TS_WithIOSerial", master.Replace("DID=", "deviceID=") + "&ts_id=9&g_id=5&groupName=Night&tsName=Nights" +
            "&tsDetails=0^20:00-23:59&io_serial_number=6005&relayActive=1&exit_button=3&exit_button_switch=1&auto_lock_timeout=10"));
        Assert.Equal("2[[]]5_9#Night", Call("DeviceGetAllAccessGroup", master));
    }

    [Theory]
    [InlineData("SUPREMA", "^^0^^Scan Success^^IN^^local")]
    [InlineData("SUPREMA_SDK2", "^^^^CARD_SCAN_SUCCESS^^0^^6001")]
    public void ReadsAndClearsTheEventLog(string module, string cardScan)
    {
        // The log is cleared first so that the single card read below leaves exactly one entry.
        string t = Focus(module) + "&n=0&i=0";
        Call("Device_ClearAll_Logs", t);
        Call("Device_ReadCard", t);
        Assert.Equal("1", Call("Device_CountLogs", t));
        Assert.EndsWith(cardScan, Call("Device_ReadLogs", t));
        Assert.Equal("", Call("Device_ClearAll_Logs", t));
        Assert.Equal("0", Call("Device_CountLogs", t));
    }

    [Theory]
    [InlineData("SUPREMA")]
    [InlineData("SUPREMA_SDK2")]
    public void OpensADoor(string module)
    {
        string t = Focus(module);
        if (module == "SUPREMA_SDK2")   // an SDK 2 terminal has the door its access group set
            Call("Device_Add_AG_TS", t.Replace("DID=", "deviceID=") + "&ts_id=7&g_id=3&groupName=Staff&tsName=Office&tsDetails=1^08:00-12:00&relayActive=1&exit_button=2&exit_button_switch=0&auto_lock_timeout=5");
        Assert.Equal("", Call("Device_OpenDoor", t + "&doorIndex=0&onoff=true"));
        Assert.Equal("", Call("Device_OpenDoor", t + "&doorIndex=0&onoff=false"));
    }

    [Theory]
    [InlineData("SUPREMA")]
    [InlineData("SUPREMA_SDK2")]
    public void WritesAndReadsTheClock(string module)
    {
        string t = Focus(module);
        // The clock is written far from the real time, which shows that the reading comes from the
        // terminal's own clock.
        Assert.Equal("", Call("Device_WriteTime", t + "&theTime=01-02-2030 10:11:12"));
        // Matching only up to "10:11:1" accepts any second from 10 to 19, leaving up to seven
        // seconds for the calls in between.
        Assert.StartsWith("01-02-2030 10:11:1", Call("Device_ReadTime", t));
    }

    [Theory]
    [InlineData("SUPREMA", "127.0.0.12^^255.0.0.0^^1470")]
    [InlineData("SUPREMA_SDK2", "127.0.0.21^^255.0.0.0^^51211^^Finger Terminal")]
    public void ReadsTheNetworkConfig(string module, string ipInfo)
    {
        string t = Focus(module);
        Call("SearchDevice_InLAN", t);
        // The LAN search runs first, and n=0 then picks the first terminal it found.
        Assert.Equal(ipInfo, Call("Device_GetIPInfo", t + "&n=0"));
        Assert.Equal(19, Call("Device_ReadTime", t).Length);   // still reached afterwards
    }

    [Fact]
    public void SetsTheRestUrlOfAnSdk2Terminal()
    {
        string t = Focus("SUPREMA_SDK2");
        // Escaping keeps the colon and slashes of the URL intact through form decoding.
        Assert.Equal("", Call("SetIpConfigExt", t + "&url=" + Uri.EscapeDataString("http://localhost:9000/events")));
        Assert.Equal("http://localhost:9000/events", Call("GetIpConfigExt", t));
    }

    [Fact]
    public void ListsTheOperatorsOfAnSdk2Terminal()
    {
        string t = Focus("SUPREMA_SDK2");
        // Only user 150 has a nonzero admin level, and the answer lists only that user.
        Enrol(t, "AllDevices_AddTemplate", 150, 1);
        Enrol(t, "AllDevices_AddTemplate", 160, 0);
        Call("Upload", t.Replace("DID=", "deviceslist="));
        Assert.Equal("15", Call("GetAuthConfigOperators", t));
    }

    [Fact]
    public void SetsAndClearsAntiPassbackOnAnSdk2Terminal()
    {
        string t = Focus("SUPREMA_SDK2");
        Call("Device_Add_AG_TS", t.Replace("DID=", "deviceID=") + "&ts_id=7&g_id=3&groupName=Staff&tsName=Office&tsDetails=1^08:00-12:00&relayActive=1&exit_button=2&exit_button_switch=0&auto_lock_timeout=5");
        Assert.Equal("", Call("ApbSetApbTimed", t + "&zoneId=1&timeout=60&excludedGroups=Staff"));
        Assert.Equal("", Call("ApbClear", t));
    }

    [Fact]
    public void WritesReadsAndErasesASmartCard()
    {
        string t = Focus("SUPREMA_SDK2");
        Assert.Equal("", Call("SetCardConfig", t));
        Assert.Equal("", Call("WriteSmartCard", t + "&userID=1234567&stemplateData1=" + finger + "&stemplateData2=&duress1=0&duress2=0&fingerprints=1" +
            "&sd=01/01/2024&ed=31/12/2030&accessGroup=0A0BFFFF&pinCodeStr=&useFaceTemplate=0"));
        // The access group 0A0BFFFF reads back as "10, 11", the bytes 0A and 0B in decimal, with
        // the FF bytes not listed.
        Assert.Equal("1234567|1|2024-01-01 00:00:00 - 2030-12-31 23:59:59|10, 11|NONE", Call("Device_ReadCard", t));
        Assert.Equal("", Call("eraseCard", t));
        // Once the card is erased, the read falls back to the card the terminal presents on its
        // own.
        Assert.Equal("00C0DE01|0", Call("Device_ReadCard", t));
    }

    [Fact]
    public void SetsAndGetsMatchingGroups()
    {
        string t = Focus("SUPREMA_SDK2", true);
        // The pairs "1*Day" and "2*Night", split at "**", read back one per line; an empty value
        // reads back as "No***".
        Assert.Equal("", Call("setMatchingGroups", t + "&matchinggroups=1*Day**2*Night"));
        Assert.Equal("Yes***[1] Day\r\n[2] Night", Call("getMatchingGroups", t));
        Assert.Equal("", Call("setMatchingGroups", t + "&matchinggroups="));
        Assert.Equal("No***", Call("getMatchingGroups", t));
    }

    [Theory]
    [InlineData("SUPREMA", "ERROR getSDKVersion EXCEPTION: 'ElbeTra.BioStarScanners' does not contain a definition for 'getSDKVersion'")]
    [InlineData("SUPREMA_SDK2", "BioStar 2 SDK stand-in 1.0.0.0")]
    public void AnswersTheVersions(string module, string sdkVersion)
    {
        Assert.Equal("1.0.0.0", Call("getVersion", "moduletype=" + module));
        // An SDK 1 module has no getSDKVersion, so the agent passes on the runtime binder's error
        // text.
        Assert.Equal(sdkVersion, Call("getSDKVersion", "moduletype=" + module));
    }

    [Fact]
    public void AnswersAnErrorForAnUnknownMethodOrTerminal()
    {
        Assert.Equal("ERROR: unknown method 'Device_Explode'", Call("Device_Explode", "moduletype=SUPREMA"));
        Assert.Equal("ERROR: unknown method 'releaseCOMObj'", Call("releaseCOMObj", "moduletype=SUPREMA"));
        // DID 7777 belongs to no terminal, so the connect step fails and its error is wrapped in
        // the method name.
        Assert.Equal("Device_ReadTime::ERROR [-1]: Device_GetIndex: Can't connect to [7777]", Call("Device_ReadTime", "moduletype=SUPREMA_SDK2&DID=7777"));
        // Without moduletype the agent has no SDK object, so the call fails with a null-reference
        // binding error.
        Assert.Equal("ERROR Device_ReadCard EXCEPTION: Cannot perform runtime binding on a null reference", Call("Device_ReadCard", "DID=5002"));
        Assert.Equal("ERROR AllDevices_AddTemplate EXCEPTION: Cannot perform runtime binding on a null reference", Call("AllDevices_AddTemplate", "deviceslist=5002|5003"));

        // The cleanup after a failed call throws nothing of its own: no SDK object, no numeric id.
        var controller = new APIAgent.SupremaController(new System.Collections.Specialized.NameValueCollection());
        Assert.Equal("ERROR Device_ReadCard EXCEPTION: Cannot perform runtime binding on a null reference",
            controller.Device_ReadCard(new System.Collections.Specialized.NameValueCollection { { "DID", "5002" } }));
        // A DID that is not a number fails to parse, and only the parse error is reported.
        Assert.Equal("ERROR Device_ReadCard EXCEPTION: Input string was not in a correct format.",
            controller.Device_ReadCard(new System.Collections.Specialized.NameValueCollection { { "DID", "x" } }));
    }

    [Fact]
    public void MergesTheFormBodyWithTheQuery()
    {
        Focus("SUPREMA");
        // DID comes in the body and moduletype in the query; the SDK 1 card answer shows that the
        // agent used both.
        Assert.Equal("BEEF|0", Call("Device_ReadCard", "DID=5002", "?moduletype=SUPREMA"));
    }
}
