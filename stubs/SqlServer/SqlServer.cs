// Stand-in for Microsoft SQL Server, for org.daldalio.util.Util.execSql: a small TDS listener on 127.0.0.1
// (port from its argument, default 1433). It answers System.Data.SqlClient's pre-login (no encryption) and
// login, and each SQL batch with DONE, printing the batch's text. It keeps no data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// Each connection is served on its own background thread, which reads TDS messages in a loop and
/// answers each one by its packet type. Unlike SQL Server, which runs the SQL and returns rows,
/// counts or errors, every batch here gets only a DONE token with status 0, so no statement can
/// fail.
/// </summary>
public static class SqlServer
{
    // TDS packet types
    private const byte SQL_BATCH = 0x01, ATTENTION = 0x06, TABULAR_RESULT = 0x04, LOGIN7 = 0x10, PRELOGIN = 0x12;
    private const byte LOGINACK = 0xAD, ENVCHANGE = 0xE3, DONE = 0xFD;
    private const ushort DONE_ATTN = 0x0020;

    public static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            byte type;
            byte[] message;
            while ((message = Read(stream, out type)) != null)
            {
                if (type == PRELOGIN)
                    Send(stream, PreLoginResponse());
                else if (type == LOGIN7)
                    Send(stream, LoginAck().Concat(EnvChange(4, "4096", "4096")).Concat(Done(0)).ToArray());
                else if (type == SQL_BATCH)
                {
                    // ALL_HEADERS (its length first), then the text in UTF-16
                    int headers = BitConverter.ToInt32(message, 0);
                    Console.WriteLine(Encoding.Unicode.GetString(message, headers, message.Length - headers));
                    Send(stream, Done(0));
                }
                else
                    Send(stream, Done(type == ATTENTION ? DONE_ATTN : (ushort)0));
            }
        }
    }

    // One message: its packets' payloads, up to the one marked end of message; null at end of stream.
    private static byte[] Read(Stream stream, out byte type)
    {
        var message = new List<byte>();
        type = 0;
        while (true)
        {
            byte[] header = ReadExactly(stream, 8);
            if (header == null)
                return null;
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] payload = ReadExactly(stream, length - 8);
            if (payload == null)
                return null;
            message.AddRange(payload);
            if ((header[1] & 0x01) != 0)
                return message.ToArray();
        }
    }

    private static byte[] ReadExactly(Stream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0; read < count; )
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
                return null;
            read += n;
        }
        return buffer;
    }

    private static void Send(Stream stream, byte[] payload)
    {
        int length = payload.Length + 8;
        byte[] packet = new byte[] { TABULAR_RESULT, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }.Concat(payload).ToArray();
        stream.Write(packet, 0, packet.Length);
    }

    // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
    private static byte[] PreLoginResponse()
    {
        byte[][] data = { new byte[] { 15, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        var options = new List<byte>();
        int offset = data.Length * 5 + 1;
        for (byte option = 0; option < data.Length; option++)
        {
            options.AddRange(new byte[] { option, (byte)(offset >> 8), (byte)offset, 0, (byte)data[option].Length });
            offset += data[option].Length;
        }
        options.Add(0xFF);
        return options.Concat(data.SelectMany(d => d)).ToArray();
    }

    private static byte[] LoginAck()
    {
        byte[] name = BVarChar("SQL Server stand-in");
        // interface T-SQL, TDS 7.4 (big endian), program name, program version
        byte[] body = new byte[] { 1, 0x74, 0x00, 0x00, 0x04 }.Concat(name).Concat(new byte[] { 15, 0, 0, 0 }).ToArray();
        return new byte[] { LOGINACK }.Concat(BitConverter.GetBytes((ushort)body.Length)).Concat(body).ToArray();
    }

    private static byte[] EnvChange(byte type, string newValue, string oldValue)
    {
        byte[] body = new byte[] { type }.Concat(BVarChar(newValue)).Concat(BVarChar(oldValue)).ToArray();
        return new byte[] { ENVCHANGE }.Concat(BitConverter.GetBytes((ushort)body.Length)).Concat(body).ToArray();
    }

    private static byte[] Done(ushort status)
    {
        return new byte[] { DONE }.Concat(BitConverter.GetBytes(status)).Concat(new byte[10]).ToArray();
    }

    private static byte[] BVarChar(string text)
    {
        return new byte[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
    }
}
