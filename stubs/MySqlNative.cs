// Stand-in for the native MySQL client library the core was written against: the same static
// calls (Open, ServerVersion, Execute, Query) with the same parameter blob and result packet,
// handing the work on to the MySqlConnector package. Compiled into the core library.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using MC = MySqlConnector;

namespace MireBex.Core.Data.MySql
{
    /// <summary>An open connection; disposing it returns the connection to MySqlConnector's pool.</summary>
    internal sealed class MySqlHandle : IDisposable
    {
        internal MySqlHandle(MC.MySqlConnection connection) { Connection = connection; }

        internal MC.MySqlConnection Connection { get; private set; }

        public void Dispose()
        {
            Connection?.Dispose();
            Connection = null;
        }
    }

    internal static class MySqlNative
    {
        /// <summary>Opens a connection from the settings JSON; throws <see cref="MySqlException"/> on failure.</summary>
        public static MySqlHandle Open(string settingsJson)
        {
            var s = Json.Deserialize<MySqlSettings>(settingsJson);
            var b = new MC.MySqlConnectionStringBuilder
            {
                Server = s.Host,
                Port = (uint)s.Port,
                UserID = s.User,
                Password = s.Password,
                Database = s.Database,
                SslMode = s.Ssl == "none" ? MC.MySqlSslMode.None
                    : s.Ssl == "required" ? MC.MySqlSslMode.Required
                    : s.Ssl == "verify" ? MC.MySqlSslMode.VerifyFull : MC.MySqlSslMode.Preferred,
                ConnectionTimeout = (uint)s.ConnectTimeout,
                MaximumPoolSize = (uint)s.PoolMax,
                Pooling = true,
                UseAffectedRows = false,
                AllowUserVariables = true,
                GuidFormat = MC.MySqlGuidFormat.None,
                TreatTinyAsBoolean = true,
                DefaultCommandTimeout = 30,
                ConnectionReset = true,
                // A zero date reads as DateTime.MinValue, which Query writes as NULL.
                ConvertZeroDateTime = true,
            };
            var connection = new MC.MySqlConnection(b.ConnectionString);
            try
            {
                connection.Open();
                return new MySqlHandle(connection);
            }
            catch (Exception ex)
            {
                connection.Dispose();
                throw Wrap(ex);
            }
        }

        public static string ServerVersion(MySqlHandle h) => h.Connection.ServerVersion;

        /// <summary>Runs one statement; returns the rows matched (rows of a result set are dropped).</summary>
        public static long Execute(MySqlHandle h, string sql, byte[] parameters)
        {
            var values = Decode(parameters);
            try
            {
                using (var cmd = Command(h, sql, values))
                    return cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw Wrap(ex);
            }
        }

        /// <summary>Runs one statement and returns its whole result as a packet for <see cref="MySqlDataReader"/>.</summary>
        public static byte[] Query(MySqlHandle h, string sql, byte[] parameters)
        {
            var values = Decode(parameters);
            try
            {
                using (var cmd = Command(h, sql, values))
                using (var r = cmd.ExecuteReader())
                using (var ms = new MemoryStream())
                using (var w = new BinaryWriter(ms))
                {
                    var tags = new byte[r.FieldCount];
                    w.Write((ushort)tags.Length);
                    for (int i = 0; i < tags.Length; i++)
                    {
                        var name = Encoding.UTF8.GetBytes(r.GetName(i));
                        w.Write((ushort)name.Length);
                        w.Write(name);
                        w.Write(tags[i] = TagOf(r.GetFieldType(i)));
                    }
                    while (r.Read())
                    {
                        w.Write((byte)1);
                        for (int i = 0; i < tags.Length; i++)
                            WriteValue(w, tags[i], r.GetValue(i));
                    }
                    w.Write((byte)0);
                    w.Write(tags.Length == 0 ? (long)r.RecordsAffected : -1L);
                    w.Flush();
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                throw Wrap(ex);
            }
        }

        static MC.MySqlCommand Command(MySqlHandle h, string sql, List<object> values)
        {
            var cmd = new MC.MySqlCommand(sql, h.Connection);
            // Unnamed parameters bind the "?" placeholders by position.
            foreach (var v in values) cmd.Parameters.Add(new MC.MySqlParameter { Value = v });
            return cmd;
        }

        /// <summary>The server's error number for an error it reported, 0 for anything else.</summary>
        static Exception Wrap(Exception ex)
        {
            var mx = ex as MC.MySqlException;
            // Errors from the server always carry an SQL state; the client's own (cannot connect,
            // timeout, socket, TLS) do not.
            return new MySqlException(ex.Message, mx != null && mx.SqlState != null ? mx.Number : 0, ex);
        }

        static List<object> Decode(byte[] parameters)
        {
            var values = new List<object>();
            if (parameters == null) return values;
            var ms = new MemoryStream(parameters);
            var r = new BinaryReader(ms);
            try
            {
                int count = r.ReadUInt16();
                for (int i = 0; i < count; i++)
                {
                    byte tag = r.ReadByte();
                    switch (tag)
                    {
                        case 0: values.Add(DBNull.Value); break;
                        case 1: values.Add(r.ReadInt64()); break;
                        case 2: values.Add(r.ReadUInt64()); break;
                        case 3: values.Add(r.ReadDouble()); break;
                        case 4: values.Add(Encoding.UTF8.GetString(ReadBytes(r, (int)r.ReadUInt32()))); break;
                        case 5:
                            values.Add(new DateTime(r.ReadUInt16(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte())
                                .AddTicks(r.ReadUInt32() * 10L));
                            break;
                        case 6:
                            bool negative = r.ReadByte() != 0;
                            var t = new TimeSpan((int)r.ReadUInt32(), r.ReadByte(), r.ReadByte(), r.ReadByte()) +
                                    TimeSpan.FromTicks(r.ReadUInt32() * 10L);
                            values.Add(negative ? t.Negate() : t);
                            break;
                        default: throw new ArgumentException("Unknown parameter tag " + tag + ".");
                    }
                }
            }
            catch (EndOfStreamException)
            {
                throw new ArgumentException("The parameter blob is shorter than its count says.");
            }
            if (ms.Position != ms.Length) throw new ArgumentException("Trailing bytes after the parameters.");
            return values;
        }

        static byte[] ReadBytes(BinaryReader r, int length)
        {
            var bytes = r.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return bytes;
        }

        static byte TagOf(Type t)
        {
            if (t == typeof(long) || t == typeof(uint)) return 1;
            if (t == typeof(ulong)) return 2;
            if (t == typeof(double) || t == typeof(float)) return 3;
            if (t == typeof(byte[])) return 4;
            if (t == typeof(DateTime)) return 5;
            if (t == typeof(TimeSpan)) return 6;
            if (t == typeof(decimal)) return 8;
            if (t == typeof(sbyte) || t == typeof(byte) || t == typeof(short) || t == typeof(ushort) || t == typeof(int)) return 9;
            if (t == typeof(bool)) return 10;
            return 7;
        }

        static void WriteValue(BinaryWriter w, byte tag, object v)
        {
            if (v is DBNull || (v is DateTime zero && zero == DateTime.MinValue)) { w.Write((byte)0); return; }
            w.Write(tag);
            switch (tag)
            {
                case 1: w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                case 2: w.Write(Convert.ToUInt64(v, CultureInfo.InvariantCulture)); break;
                case 3: w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
                case 4: Bytes(w, (byte[])v); break;
                case 5:
                    var d = (DateTime)v;
                    w.Write((ushort)d.Year); w.Write((byte)d.Month); w.Write((byte)d.Day);
                    w.Write((byte)d.Hour); w.Write((byte)d.Minute); w.Write((byte)d.Second);
                    w.Write((uint)(d.Ticks % TimeSpan.TicksPerSecond / 10));
                    break;
                case 6:
                    var t = (TimeSpan)v;
                    var a = t.Duration();
                    w.Write((byte)(t < TimeSpan.Zero ? 1 : 0));
                    w.Write((uint)a.Days);
                    w.Write((byte)a.Hours); w.Write((byte)a.Minutes); w.Write((byte)a.Seconds);
                    w.Write((uint)(a.Ticks % TimeSpan.TicksPerSecond / 10));
                    break;
                case 8: Bytes(w, Encoding.UTF8.GetBytes(((decimal)v).ToString(CultureInfo.InvariantCulture))); break;
                case 9: w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
                case 10: w.Write((byte)((bool)v ? 1 : 0)); break;
                default: Bytes(w, Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture))); break;
            }
        }

        static void Bytes(BinaryWriter w, byte[] p)
        {
            w.Write((uint)p.Length);
            w.Write(p);
        }
    }
}
