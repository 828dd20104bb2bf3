// Stand-in for SQL Server: reads an RPC request of the two [crt] procedures, with bigint and table-valued parameters.
using System;
using System.Collections.Generic;
using System.Text;

namespace ChannelDatabaseServer
{
    public class RpcReader
    {
        private readonly byte[] _message;
        private int _position;

        /// <summary>
        /// Skips ALL_HEADERS and reads the procedure name and its two option bytes.
        /// </summary>
        public RpcReader(byte[] message)
        {
            _message = message ?? throw new ArgumentNullException(nameof(message));
            _position = (int)BitConverter.ToUInt32(message, 0);
            Procedure = Text(UShort());
            _position += 2;
        }

        public string Procedure { get; }

        /// <summary>
        /// Each parameter by name: a bigint as long (or null), a table as its rows.
        /// </summary>
        public Dictionary<string, object> Parameters()
        {
            var parameters = new Dictionary<string, object>();
            while (_position < _message.Length)
            {
                var name = Text(Byte());
                _position++;
                var type = TypeInfo();
                parameters.Add(name, type == TdsListener.TableValue ? Table() : Value(type));
            }

            return parameters;
        }

        private List<object[]> Table()
        {
            _position += 3;
            var types = new byte[UShort()];
            for (var i = 0; i < types.Length; i++)
            {
                _position += 6;
                types[i] = TypeInfo();
                _position++;
            }

            var rows = new List<object[]>();
            _position++;
            while (Byte() == 0x01)
            {
                var row = new object[types.Length];
                for (var i = 0; i < types.Length; i++)
                    row[i] = Value(types[i]);

                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Reads TYPE_INFO: bigint (INTN), nvarchar, or a table whose names must be empty.
        /// </summary>
        private byte TypeInfo()
        {
            var type = Byte();
            if (type == TdsListener.IntN)
                _position++;
            else if (type == TdsListener.NVarChar)
                _position += 7;
            else if (type != TdsListener.TableValue)
                throw new NotSupportedException($"Parameter type 0x{type:X2} is not served.");

            return type;
        }

        private object Value(byte type)
        {
            if (type == TdsListener.IntN)
            {
                var length = Byte();
                var value = length == 8 ? BitConverter.ToInt64(_message, _position) : (long?)null;
                _position += length;
                return value;
            }

            var size = UShort();
            return size == ushort.MaxValue ? null : Text(size / 2);
        }

        private byte Byte()
        {
            return _message[_position++];
        }

        private ushort UShort()
        {
            var value = BitConverter.ToUInt16(_message, _position);
            _position += 2;
            return value;
        }

        private string Text(int characters)
        {
            var text = Encoding.Unicode.GetString(_message, _position, characters * 2);
            _position += characters * 2;
            return text;
        }
    }
}
