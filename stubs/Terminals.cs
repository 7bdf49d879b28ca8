// Stand-in helper, shared by stubs/BSSDK and stubs/BS2SDK (not Suprema code): the simulated
// terminals "on the LAN", one a line of the devices file named by SECURITY_DEVICES, else
// devices.txt beside the stand-in's dll:
//   <sdk 1|2> <ip> <port> <deviceID> <TYPE> [card=<hex>] [finger=<file>] [face=<file>] [master=<deviceID>]
// Each terminal keeps what the program writes to it in memory for the life of the process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal partial class Terminal
{
    public int Sdk;
    public string Ip;
    public int Port;
    public uint DeviceID;
    public string Type;
    public string Card;       // what a person presents when the terminal is asked to scan
    public byte[] Finger;
    public byte[] Face;
    public uint Master;       // SDK 2 RS-485 slave: the master's device ID
    public int ClockOffset;   // seconds the terminal's clock runs ahead of this machine's

    private static List<Terminal> all;

    public static List<Terminal> All
    {
        get
        {
            lock (typeof(Terminal))
            {
                if (all == null)
                    all = Load();
                return all;
            }
        }
    }

    private static List<Terminal> Load()
    {
        string path = Environment.GetEnvironmentVariable("SECURITY_DEVICES");
        if (string.IsNullOrEmpty(path))
            path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Terminal).Assembly.CodeBase).LocalPath), "devices.txt");
        string dir = Path.GetDirectoryName(Path.GetFullPath(path));
        var list = new List<Terminal>();
        foreach (string raw in File.ReadAllLines(path))
        {
            string[] f = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0)
                continue;
            var t = new Terminal { Sdk = int.Parse(f[0]), Ip = f[1], Port = f[2] == "-" ? 0 : int.Parse(f[2]), DeviceID = uint.Parse(f[3]), Type = f[4] };
            foreach (string option in f.Skip(5))
            {
                string key = option.Substring(0, option.IndexOf('=')), value = option.Substring(key.Length + 1);
                if (key == "card") t.Card = value;
                else if (key == "finger") t.Finger = File.ReadAllBytes(Path.Combine(dir, value));
                else if (key == "face") t.Face = File.ReadAllBytes(Path.Combine(dir, value));
                else if (key == "master") t.Master = uint.Parse(value);
                else throw new FormatException("devices file: unknown option " + option);
            }
            list.Add(t);
        }
        return list;
    }

    public static IEnumerable<Terminal> OfSdk(int sdk)
    {
        return All.Where(t => t.Sdk == sdk);
    }

    public static Terminal Find(int sdk, string ip, int port)
    {
        return OfSdk(sdk).FirstOrDefault(t => t.Ip == ip && t.Port == port);
    }
}
