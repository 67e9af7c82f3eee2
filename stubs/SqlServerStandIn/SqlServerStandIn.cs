// Stand-in for Microsoft SQL Server, for the tests and examples of Gartatia.Util.Database only: it speaks
// the part of TDS 7.4 (over TCP, no encryption) that Mono's SqlClient uses and hands every statement to SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Listens on 127.0.0.1 at the port given first on the command line and keeps one SQLite file per
    /// catalog in the folder given second.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.CreateDirectory(args[1]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, catalogs in {1}", args[0], args[1]);
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient(), args[1]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection with a SQLite connection of its own, so that last inserted ids and
    /// transactions stay per connection.
    /// </summary>
    public class Session
    {
        #region Fields
        private const int PacketSize = 4096;
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex CreateProcedure = new Regex(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([\w\.\[\]]+)\s*(.*?)\s*\bAS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ForXml = new Regex(@"\s+FOR\s+XML\s+(AUTO|RAW)\s*;?\s*$", RegexOptions.IgnoreCase);
        private static readonly Regex FromTable = new Regex(@"\bFROM\s+(?:\[?\w+\]?\.)*\[?(\w+)", RegexOptions.IgnoreCase);
        private static readonly Regex Declaration = new Regex(@"(@\w+)\s+(\w+)(?:\s*\(\s*(\w+))?", RegexOptions.IgnoreCase);

        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly string _folder;
        private SqliteConnection _db;
        private long _transactionId;
        private byte[] _in;
        private int _pos;
        private BinaryWriter _out;
        #endregion

        public Session(TcpClient client, string folder)
        {
            _client = client;
            _stream = client.GetStream();
            _folder = folder;
        }

        /// <summary>
        /// Answers each request message until the client closes the connection.
        /// </summary>
        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type = Receive();
                    _out = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12:
                            PreLogin();
                            break;
                        case 0x10:
                            Login();
                            break;
                        case 0x01:
                            SkipHeaders();
                            Respond(Done, () => Execute(ReadString((_in.Length - _pos) / 2), new SqliteParameter[0], Done));
                            break;
                        case 0x03:
                            SkipHeaders();
                            Respond(DoneProc, Rpc);
                            break;
                        case 0x0E:
                            SkipHeaders();
                            Respond(Done, Transaction);
                            break;
                        default:
                            throw new NotSupportedException("TDS message type " + type + " is not supported.");
                    }
                    Send();
                }
            }
            catch (Exception e)
            {
                // A client that goes away ends its session; anything else is shown.
                if (!(e is IOException))
                {
                    Console.WriteLine(e);
                }
            }
            finally
            {
                if (_db != null)
                {
                    _db.Dispose();
                }
                _client.Dispose();
            }
        }

        #region Messages
        /// <summary>
        /// Reads one message, joined from its packets; returns its type.
        /// </summary>
        private byte Receive()
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                _stream.ReadExactly(header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                _stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            _in = message.ToArray();
            _pos = 0;
            return header[0];
        }

        /// <summary>
        /// Sends the tokens written so far as a tabular result, split into packets.
        /// </summary>
        private void Send()
        {
            byte[] data = ((MemoryStream)_out.BaseStream).ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                byte status = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                _stream.Write(new byte[] { 0x04, status, (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                _stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private void PreLogin()
        {
            // VERSION, ENCRYPTION, INSTOPT and MARS, each as offset and length, then their values:
            // version 15.0.2000, encryption not supported, instance matched, no MARS.
            _out.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
        }

        /// <summary>
        /// Accepts any login and opens the SQLite file of the login's database.
        /// </summary>
        private void Login()
        {
            _pos = 68;
            int offset = ReadUInt16();
            int length = ReadUInt16();
            string database = length == 0 ? "master" : Encoding.Unicode.GetString(_in, offset, length * 2);
            string file = Path.Combine(_folder, database);
            // Opening creates the SQLite file if it is missing, so in this stub a login naming any
            // database succeeds, unlike SQL Server, which refuses a login to a database that does
            // not exist.
            _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file + ".db", Pooling = false }.ToString());
            _db.Open();
            // Procedures live in the schema sys, so that sys.procedures lists them as on SQL Server.
            Sql("ATTACH DATABASE $file AS sys", new SqliteParameter("$file", file + ".sys.db"));
            // This sys.procedures is a plain table of name, parameter text and body, unlike SQL
            // Server's catalog view of the same name, which has columns such as object_id and no
            // parameter-list or body columns.
            Sql("CREATE TABLE IF NOT EXISTS sys.procedures (name TEXT PRIMARY KEY, parameters TEXT, body TEXT)");

            EnvChange(1, Encoding.Unicode.GetBytes(database), Encoding.Unicode.GetBytes("master"), true);
            EnvChange(7, Collation, new byte[0], false);
            byte[] name = Encoding.Unicode.GetBytes("SQLite stand-in");
            _out.Write((byte)0xAD);
            _out.Write((ushort)(10 + name.Length));
            _out.Write((byte)1);
            _out.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            _out.Write((byte)(name.Length / 2));
            _out.Write(name);
            _out.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), Encoding.Unicode.GetBytes(PacketSize.ToString()), true);
            WriteDone(Done, 0, 0, 0);
        }

        /// <summary>
        /// Runs sp_executesql, sp_procedure_params_100_managed or a procedure made with CREATE PROCEDURE.
        /// </summary>
        private int Rpc()
        {
            int nameLength = ReadUInt16();
            string name = nameLength == 0xFFFF ? (ReadUInt16() == 10 ? "sp_executesql" : "?") : Name(ReadString(nameLength));
            _pos += 2;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            while (_pos < _in.Length)
            {
                string parameterName = ReadString(_in[_pos++]);
                _pos++;
                parameters.Add(new SqliteParameter(parameterName, ReadValue() ?? DBNull.Value));
            }

            if (name == "sp_executesql")
            {
                return Execute((string)parameters[0].Value, parameters.Skip(2), DoneInProc);
            }
            if (name == "sp_procedure_params_100_managed")
            {
                WriteProcedureParameters(FindProcedure(Name((string)parameters[0].Value)));
                return -1;
            }
            string[] procedure = FindProcedure(name);
            if (procedure == null)
            {
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            // The stored body runs as SQLite SQL with the call's parameters bound by name. A
            // parameter the call leaves out is not bound and reads as NULL in SQLite, whereas SQL
            // Server would apply its declared default or report the parameter as missing.
            return Execute(procedure[1], parameters, DoneInProc);
        }

        /// <summary>
        /// Answers DeriveParameters: @RETURN_VALUE, then each declared parameter as input.
        /// </summary>
        private void WriteProcedureParameters(string[] procedure)
        {
            List<object[]> rows = new List<object[]>();
            if (procedure != null)
            {
                rows.Add(new object[] { "@RETURN_VALUE", (short)4, (short)SqlDbType.Int, DBNull.Value });
                foreach (Match declaration in Declaration.Matches(procedure[0]))
                {
                    Group size = declaration.Groups[3];
                    rows.Add(new object[]
                    {
                        declaration.Groups[1].Value, (short)1, (short)Enum.Parse<SqlDbType>(declaration.Groups[2].Value, true),
                        !size.Success ? DBNull.Value : size.Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(size.Value)
                    });
                }
            }
            WriteResult(new[] { "PARAMETER_NAME", "PARAMETER_TYPE", "MANAGED_DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH" }, rows, DoneInProc);
        }

        /// <summary>
        /// Begins, commits or rolls back the connection's transaction with SQLite's own.
        /// </summary>
        private int Transaction()
        {
            int request = ReadUInt16();
            byte[] descriptor = BitConverter.GetBytes(_transactionId);
            switch (request)
            {
                case 5:
                    Sql("BEGIN");
                    EnvChange(8, BitConverter.GetBytes(++_transactionId), new byte[0], false);
                    break;
                case 7:
                    Sql("COMMIT");
                    EnvChange(9, new byte[0], descriptor, false);
                    break;
                case 8:
                    Sql("ROLLBACK");
                    EnvChange(10, new byte[0], descriptor, false);
                    break;
                default:
                    // Only begin, commit and rollback requests are handled here; any other
                    // transaction-manager request, such as a save point, ends in this exception,
                    // which SQL Server would carry out.
                    throw new NotSupportedException("Transaction request " + request + " is not supported.");
            }
            return -1;
        }
        #endregion

        #region SQL
        /// <summary>
        /// Runs a batch on SQLite after translating the SQL Server forms that the library sends;
        /// writes each result set and returns the rows that the batch changed, or -1.
        /// </summary>
        private int Execute(string sql, IEnumerable<SqliteParameter> parameters, byte doneToken)
        {
            Match procedure = CreateProcedure.Match(sql);
            if (procedure.Success)
            {
                sql = "INSERT INTO sys.procedures (name, parameters, body) VALUES ($name, $parameters, $body)";
                parameters = new[]
                {
                    new SqliteParameter("$name", Name(procedure.Groups[1].Value)),
                    new SqliteParameter("$parameters", procedure.Groups[2].Value),
                    new SqliteParameter("$body", procedure.Groups[3].Value)
                };
            }
            Match forXml = ForXml.Match(sql);
            if (forXml.Success)
            {
                sql = sql.Substring(0, forXml.Index);
            }

            using (SqliteCommand command = _db.CreateCommand())
            {
                // last_insert_rowid() gives the rowid of the connection's last insert into any
                // table, unlike SQL Server's @@IDENTITY, which is NULL after an insert into a
                // table without an identity column.
                command.CommandText = Regex.Replace(sql, "@@IDENTITY", "last_insert_rowid()", RegexOptions.IgnoreCase);
                command.Parameters.AddRange(parameters);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        string[] names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        if (forXml.Success)
                        {
                            // One element per row, named after the table (AUTO) or row (RAW), with an
                            // attribute per non-null column; sent in pieces as SQL Server does.
                            string element = forXml.Groups[1].Value.ToUpperInvariant() == "RAW" ? "row" : FromTable.Match(sql).Groups[1].Value;
                            string xml = string.Concat(rows.Select(row => new XElement(element,
                                names.Select((name, i) => row[i] is DBNull ? null : new XAttribute(name, Convert.ToString(row[i], CultureInfo.InvariantCulture)))).ToString()));
                            names = new[] { "XML" };
                            rows = xml.Chunk(2033).Select(piece => new object[] { new string(piece) }).ToList();
                        }
                        WriteResult(names, rows, doneToken);
                    }
                    while (reader.NextResult());
                    return reader.RecordsAffected;
                }
            }
        }

        /// <summary>
        /// Returns the parameters and body of a procedure made with CREATE PROCEDURE, or null.
        /// </summary>
        private string[] FindProcedure(string name)
        {
            using (SqliteCommand command = _db.CreateCommand())
            {
                command.CommandText = "SELECT parameters, body FROM sys.procedures WHERE name = $name";
                command.Parameters.AddWithValue("$name", name);
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    return reader.Read() ? new[] { reader.GetString(0), reader.GetString(1) } : null;
                }
            }
        }

        private void Sql(string sql, params SqliteParameter[] parameters)
        {
            using (SqliteCommand command = _db.CreateCommand())
            {
                command.CommandText = sql;
                command.Parameters.AddRange(parameters);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The last part of a multi-part name, without brackets.
        /// </summary>
        private static string Name(string name)
        {
            return name.Split('.').Last().Trim('[', ']');
        }
        #endregion

        #region Tokens
        /// <summary>
        /// Ends the answer with a DONE token, or sends the error as an ERROR token.
        /// </summary>
        private void Respond(byte doneToken, Func<int> action)
        {
            try
            {
                int count = action();
                WriteDone(doneToken, (ushort)(count >= 0 ? 0x10 : 0x00), 0, Math.Max(count, 0));
            }
            catch (Exception e)
            {
                byte[] text = Encoding.Unicode.GetBytes(e.Message);
                _out.Write((byte)0xAA);
                _out.Write((ushort)(text.Length + 14));
                _out.Write(50000);
                _out.Write((byte)1);
                _out.Write((byte)16);
                _out.Write((ushort)(text.Length / 2));
                _out.Write(text);
                _out.Write((ushort)0);
                _out.Write(1);
                WriteDone(doneToken, 0x02, 0, 0);
            }
        }

        /// <summary>
        /// Writes COLMETADATA and ROW tokens: a column whose values are all short, int, long or
        /// double is sent as that type, any other as nvarchar.
        /// </summary>
        private void WriteResult(string[] names, List<object[]> rows, byte doneToken)
        {
            Type[] types = new Type[names.Length];
            _out.Write((byte)0x81);
            _out.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                List<Type> found = rows.Select(row => row[i].GetType()).Where(type => type != typeof(DBNull)).Distinct().ToList();
                // Column types come from the values read, not from the table's declaration. In
                // this stub, a column that is all null or holds mixed types goes out as nvarchar,
                // unlike SQL Server, which sends each column's declared type.
                types[i] = found.Count == 1 && new[] { typeof(short), typeof(int), typeof(long), typeof(double) }.Contains(found[0]) ? found[0] : typeof(string);
                _out.Write(0);
                _out.Write((ushort)0x0001);
                if (types[i] == typeof(string))
                {
                    _out.Write((byte)0xE7);
                    _out.Write((ushort)8000);
                    _out.Write(Collation);
                }
                else
                {
                    _out.Write(types[i] == typeof(double) ? (byte)0x6D : (byte)0x26);
                    _out.Write((byte)Size(types[i]));
                }
                _out.Write((byte)names[i].Length);
                _out.Write(Encoding.Unicode.GetBytes(names[i]));
            }
            foreach (object[] row in rows)
            {
                _out.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    if (types[i] == typeof(string))
                    {
                        byte[] text = row[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                        _out.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        _out.Write(text ?? new byte[0]);
                        continue;
                    }
                    _out.Write((byte)(row[i] is DBNull ? 0 : Size(types[i])));
                    switch (row[i])
                    {
                        case short value:
                            _out.Write(value);
                            break;
                        case int value:
                            _out.Write(value);
                            break;
                        case long value:
                            _out.Write(value);
                            break;
                        case double value:
                            _out.Write(value);
                            break;
                    }
                }
            }
            WriteDone(doneToken, 0x11, 0xC1, rows.Count);
        }

        private static int Size(Type type)
        {
            return type == typeof(short) ? 2 : type == typeof(int) ? 4 : 8;
        }

        private void WriteDone(byte token, ushort status, ushort command, long count)
        {
            _out.Write(token);
            _out.Write(status);
            _out.Write(command);
            _out.Write(count);
        }

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool unicode)
        {
            _out.Write((byte)0xE3);
            _out.Write((ushort)(3 + newValue.Length + oldValue.Length));
            _out.Write(type);
            _out.Write((byte)(unicode ? newValue.Length / 2 : newValue.Length));
            _out.Write(newValue);
            _out.Write((byte)(unicode ? oldValue.Length / 2 : oldValue.Length));
            _out.Write(oldValue);
        }
        #endregion

        #region Reading
        private void SkipHeaders()
        {
            _pos = BitConverter.ToInt32(_in, 0);
        }

        private int ReadUInt16()
        {
            _pos += 2;
            return BitConverter.ToUInt16(_in, _pos - 2);
        }

        private string ReadString(int chars)
        {
            _pos += chars * 2;
            return Encoding.Unicode.GetString(_in, _pos - chars * 2, chars * 2);
        }

        /// <summary>
        /// Reads an RPC parameter's TYPE_INFO and value: intn, floatn or nvarchar, null as null.
        /// </summary>
        private object ReadValue()
        {
            byte type = _in[_pos++];
            if (type == 0x26 || type == 0x6D)
            {
                int length = _in[_pos + 1];
                _pos += 2 + length;
                switch (type == 0x6D ? -length : length)
                {
                    case 1:
                        return _in[_pos - 1];
                    case 2:
                        return BitConverter.ToInt16(_in, _pos - 2);
                    case 4:
                        return BitConverter.ToInt32(_in, _pos - 4);
                    case 8:
                        return BitConverter.ToInt64(_in, _pos - 8);
                    case -4:
                        return BitConverter.ToSingle(_in, _pos - 4);
                    case -8:
                        return BitConverter.ToDouble(_in, _pos - 8);
                    default:
                        return null;
                }
            }
            if (type != 0xE7)
            {
                throw new NotSupportedException("Parameter type " + type + " is not supported.");
            }
            int maxLength = ReadUInt16();
            _pos += Collation.Length;
            if (maxLength != 0xFFFF)
            {
                int size = ReadUInt16();
                return size == 0xFFFF ? null : ReadString(size / 2);
            }
            // nvarchar(max) comes in chunks, each with its length, ended by a chunk of none.
            long total = BitConverter.ToInt64(_in, _pos);
            _pos += 8;
            if (total == -1)
            {
                return null;
            }
            MemoryStream text = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(_in, _pos)) != 0; _pos += chunk)
            {
                _pos += 4;
                text.Write(_in, _pos, chunk);
            }
            _pos += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }
        #endregion
    }
}
