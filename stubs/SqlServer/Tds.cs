// SQL Server stand-in (stubs/SqlServer), not SQL Server: the part of the TDS protocol (MS-TDS) that
// System.Data.SqlClient uses here. Messages in and out, PRELOGIN and LOGIN7, SQL batches and RPC
// (sp_executesql) requests, and the tokens of a reply: result sets, INFO and ERROR, DONE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>Column types a reply can carry.</summary>
    enum Col { NVarChar, Int, BigInt, Bit, DateTime, Decimal }

    /// <summary>An error that ends a statement and goes to the client as an ERROR token.</summary>
    class SqlFault : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlFault(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Class = severity;
        }
    }

    /// <summary>The client sent an attention (cancel) while a request ran.</summary>
    class Cancelled : Exception
    {
    }

    /// <summary>
    /// One connection's TDS messages. A message is read whole (all packets up to end of message);
    /// a reply is collected in Out and sent as packets by Flush.
    /// </summary>
    class TdsConnection
    {
        public const byte Batch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, Prelogin = 0x12;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly Stream _net;
        readonly MemoryStream _out = new MemoryStream();
        byte _packetId;
        public readonly BinaryWriter Out;
        public int PacketSize = 4096;
        public bool InRpc;
        public string ServerName = Environment.MachineName;

        public TdsConnection(Stream net)
        {
            _net = net;
            Out = new BinaryWriter(_out, Encoding.Unicode);
        }

        /// <summary>Reads one message; returns its type, or -1 when the client has gone.</summary>
        public int Read(out byte[] payload)
        {
            var body = new MemoryStream();
            payload = null;
            while (true)
            {
                var header = ReadExactly(8);
                if (header == null)
                    return -1;
                var data = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (data == null)
                    return -1;
                body.Write(data, 0, data.Length);
                if ((header[1] & 1) != 0)
                {
                    payload = body.ToArray();
                    return header[0];
                }
            }
        }

        /// <summary>Whether an attention has come in while a long request runs.</summary>
        public bool AttentionArrived()
        {
            if (!(_net is NetworkStream network) || !network.DataAvailable)
                return false;
            return Read(out _) == Attention ? true : throw new IOException("The client sent a request while another ran.");
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = _net.Read(buffer, read, count - read)) <= 0)
                    return null;
            return buffer;
        }

        /// <summary>Sends what Out holds as tabular-result packets; the last one ends the message when last is set.</summary>
        public void Flush(bool last)
        {
            var data = _out.ToArray();
            _out.SetLength(0);
            var max = PacketSize - 8;
            for (var at = 0; at < data.Length || (at == 0 && last); at += max)
            {
                var size = Math.Min(max, data.Length - at);
                var end = last && at + size >= data.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte) (end ? 1 : 0);
                packet[2] = (byte) ((size + 8) >> 8);
                packet[3] = (byte) (size + 8);
                packet[6] = ++_packetId;
                Array.Copy(data, at, packet, 8, size);
                _net.Write(packet, 0, packet.Length);
                if (end)
                    break;
            }
            _net.Flush();
        }

        /// <summary>PRELOGIN answer: version, encryption not supported, no instance check, no MARS.</summary>
        public void AnswerPrelogin(Version version)
        {
            // Encryption is answered as not supported in this stub, so the connection stays
            // unencrypted, unlike SQL Server, which can negotiate TLS here.
            byte[][] options =
            {
                new byte[] { (byte) version.Major, (byte) version.Minor, (byte) (version.Build >> 8), (byte) version.Build, 0, 0 },
                new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 }
            };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; offset += options[i].Length, i++)
                Out.Write(new[] { (byte) i, (byte) (offset >> 8), (byte) offset, (byte) 0, (byte) options[i].Length });
            Out.Write((byte) 0xFF);
            foreach (var option in options)
                Out.Write(option);
            Flush(true);
        }

        /// <summary>Reads a LOGIN7 message: user name, database, whether it is an integrated login.</summary>
        public static void ParseLogin(byte[] p, out string user, out string database, out bool integrated, out int packetSize)
        {
            string Field(int at) => Encoding.Unicode.GetString(p, BitConverter.ToUInt16(p, at), BitConverter.ToUInt16(p, at + 2) * 2);
            packetSize = BitConverter.ToInt32(p, 8);
            integrated = (p[25] & 0x80) != 0;
            user = Field(40);
            database = Field(68);
        }

        public void LoginAck(string database, Version version)
        {
            EnvChange(1, B(database), B("master"));
            EnvChange(7, new byte[] { 5 }.Concat(Collation), new byte[] { 0 });
            EnvChange(4, B(PacketSize.ToString()), B(PacketSize.ToString()));
            var name = "SQL Server stand-in";
            Out.Write((byte) 0xAD);
            Out.Write((ushort) (1 + 4 + 1 + name.Length * 2 + 4));
            Out.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(name);
            Out.Write(new[] { (byte) version.Major, (byte) version.Minor, (byte) (version.Build >> 8), (byte) version.Build });
            Done(0xFD, 0, 0, 0);
            Flush(true);
        }

        void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Out.Write((byte) 0xE3);
            Out.Write((ushort) (1 + newValue.Length + oldValue.Length));
            Out.Write(type);
            Out.Write(newValue);
            Out.Write(oldValue);
        }

        static byte[] B(string s) => new[] { (byte) s.Length }.Concat(Encoding.Unicode.GetBytes(s));

        void BVarChar(string s)
        {
            Out.Write((byte) s.Length);
            Out.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>ERROR (0xAA) or INFO (0xAB) token.</summary>
        public void Message(bool error, int number, byte severity, string text)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write(number);
            w.Write((byte) 1);
            w.Write(severity);
            w.Write((ushort) text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            w.Write(B(ServerName));
            w.Write((byte) 0);
            w.Write(1);
            Out.Write((byte) (error ? 0xAA : 0xAB));
            Out.Write((ushort) body.Length);
            Out.Write(body.ToArray());
        }

        public void Info(int number, string text) => Message(false, number, 0, text);

        void Done(byte token, ushort status, ushort command, long rows)
        {
            Out.Write(token);
            Out.Write(status);
            Out.Write(command);
            Out.Write(rows);
        }

        /// <summary>End of one statement of the request, with its row count when it has one.</summary>
        public void StatementDone(long? rows) => Done((byte) (InRpc ? 0xFF : 0xFD), (ushort) (rows.HasValue ? 0x11 : 0x01), 0xC1, rows ?? 0);

        /// <summary>End of the request; error marks a request that ended on an ERROR token.</summary>
        public void RequestDone(bool error)
        {
            if (InRpc)
            {
                Out.Write((byte) 0x79);
                Out.Write(error ? 1 : 0);
            }
            Done((byte) (InRpc ? 0xFE : 0xFD), (ushort) (error ? 0x02 : 0), 0, 0);
            Flush(true);
        }

        public void AttentionDone()
        {
            Done(0xFD, 0x20, 0, 0);
            Flush(true);
        }

        /// <summary>A result set: COLMETADATA, one ROW per row, then the statement's DONE.</summary>
        public void Rows(string[] names, Col[] types, IEnumerable<object[]> rows)
        {
            Out.Write((byte) 0x81);
            Out.Write((ushort) names.Length);
            for (var i = 0; i < names.Length; i++)
            {
                Out.Write(0);
                Out.Write((ushort) 1);
                switch (types[i])
                {
                    // Every string column is declared with a maximum of 8000 bytes here, while SQL
                    // Server reports each column's own declared length.
                    case Col.NVarChar: Out.Write((byte) 0xE7); Out.Write((ushort) 8000); Out.Write(Collation); break;
                    case Col.Int: Out.Write(new byte[] { 0x26, 4 }); break;
                    case Col.BigInt: Out.Write(new byte[] { 0x26, 8 }); break;
                    case Col.Bit: Out.Write(new byte[] { 0x68, 1 }); break;
                    case Col.DateTime: Out.Write(new byte[] { 0x6F, 8 }); break;
                    case Col.Decimal: Out.Write(new byte[] { 0x6C, 17, 38, 0 }); break;
                }
                BVarChar(names[i]);
            }
            long count = 0;
            foreach (var row in rows)
            {
                Out.Write((byte) 0xD1);
                for (var i = 0; i < types.Length; i++)
                    Value(types[i], row[i]);
                count++;
            }
            StatementDone(count);
        }

        void Value(Col type, object value)
        {
            if (value == null)
            {
                if (type == Col.NVarChar)
                    Out.Write(ushort.MaxValue);
                else
                    Out.Write((byte) 0);
                return;
            }
            switch (type)
            {
                case Col.NVarChar:
                    var text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                    Out.Write((ushort) text.Length);
                    Out.Write(text);
                    break;
                case Col.Int: Out.Write((byte) 4); Out.Write(Convert.ToInt32(value)); break;
                case Col.BigInt: Out.Write((byte) 8); Out.Write(Convert.ToInt64(value)); break;
                case Col.Bit: Out.Write((byte) 1); Out.Write(Convert.ToBoolean(value)); break;
                case Col.DateTime:
                    var date = (DateTime) value;
                    Out.Write((byte) 8);
                    Out.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                    Out.Write((uint) Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case Col.Decimal:
                    // Decimal values are truncated to whole numbers and declared with scale 0 in
                    // this stub, so 12.75 goes out as 12, unlike SQL Server, which keeps the
                    // column's declared scale.
                    var number = decimal.Truncate(Convert.ToDecimal(value));
                    var bits = decimal.GetBits(Math.Abs(number));
                    Out.Write((byte) 17);
                    Out.Write((byte) (number < 0 ? 0 : 1));
                    Out.Write(bits[0]);
                    Out.Write(bits[1]);
                    Out.Write(bits[2]);
                    Out.Write(0);
                    break;
            }
        }

        /// <summary>The statement text of a SQL batch.</summary>
        public static string ParseBatch(byte[] p)
        {
            var headers = BitConverter.ToInt32(p, 0);
            return Encoding.Unicode.GetString(p, headers, p.Length - headers);
        }

        /// <summary>
        /// An RPC request to sp_executesql: its statement, and its parameters by name (without @).
        /// Strings, integers and bits are the parameter types read.
        /// </summary>
        public static string ParseRpc(byte[] p, Dictionary<string, object> parameters)
        {
            var at = BitConverter.ToInt32(p, 0);
            var nameLength = BitConverter.ToUInt16(p, at);
            at += 2;
            // Any RPC other than sp_executesql gets error 2812 here, whereas SQL Server runs
            // whichever stored procedure the request names.
            if (nameLength == 0xFFFF ? BitConverter.ToUInt16(p, at) != 10 : Encoding.Unicode.GetString(p, at, nameLength * 2) != "sp_executesql")
                throw new SqlFault(2812, "Only sp_executesql is served here.");
            at += (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            var values = new List<KeyValuePair<string, object>>();
            while (at < p.Length)
            {
                var name = Encoding.Unicode.GetString(p, at + 1, p[at] * 2);
                at += 1 + p[at] * 2 + 1;
                var type = p[at++];
                object value;
                switch (type)
                {
                    case 0xE7:
                    case 0xEF:
                        var max = BitConverter.ToUInt16(p, at);
                        at += 7;
                        var raw = max == 0xFFFF ? ReadPlp(p, ref at) : ReadShortLength(p, ref at);
                        value = raw == null ? null : Encoding.Unicode.GetString(raw);
                        break;
                    case 0x26:
                    case 0x68:
                        var length = p[at + 1];
                        at += 2;
                        value = length == 0 ? null : length == 1 ? p[at] : length == 2 ? BitConverter.ToInt16(p, at) : length == 4 ? BitConverter.ToInt32(p, at) : (object) BitConverter.ToInt64(p, at);
                        if (type == 0x68 && value != null)
                            value = (byte) value != 0;
                        at += length;
                        break;
                    default:
                        // Only string, integer and bit parameters are read in this stub; any other
                        // type, such as datetime or decimal, fails with error 8016, unlike SQL
                        // Server, which accepts all of its parameter types.
                        throw new SqlFault(8016, $"Parameter {name}: type 0x{type:X2} is not served here.");
                }
                values.Add(new KeyValuePair<string, object>(name.TrimStart('@'), value));
            }
            // The second value, the parameter declaration list, is skipped, so parameter types
            // come only from the values as sent; SQL Server checks each value against that
            // declaration list.
            for (var i = 2; i < values.Count; i++)
                parameters[values[i].Key] = values[i].Value;
            return (string) values[0].Value;
        }

        static byte[] ReadShortLength(byte[] p, ref int at)
        {
            var length = BitConverter.ToUInt16(p, at);
            at += 2;
            if (length == 0xFFFF)
                return null;
            at += length;
            return p.Skip(at - length, length);
        }

        static byte[] ReadPlp(byte[] p, ref int at)
        {
            var total = BitConverter.ToUInt64(p, at);
            at += 8;
            if (total == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(p, at)) != 0; at += chunk)
            {
                at += 4;
                data.Write(p, at, chunk);
            }
            at += 4;
            return data.ToArray();
        }
    }

    static class Bytes
    {
        public static byte[] Concat(this byte[] a, byte[] b)
        {
            var all = new byte[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        public static byte[] Skip(this byte[] a, int at, int count)
        {
            var part = new byte[count];
            Array.Copy(a, at, part, 0, count);
            return part;
        }
    }
}
