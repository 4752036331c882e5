// Stand-in for Google.Protobuf (the protocol buffers runtime), which can't be had here: the
// protobuf wire format (varint, length-delimited, fixed32/64) for the hand-written messages in src/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Google.Protobuf
{
    /// <summary>
    /// Hand-written messages implement these interfaces directly. Unlike Google.Protobuf, IMessage
    /// here has no CalculateSize or Descriptor, and WireType lacks the group types.
    /// CodedOutputStream buffers in memory and is read back with ToArray, and its writers take a
    /// field number and skip default values, where the library writes tags and values through
    /// separate calls.
    /// </summary>
    public interface IMessage
    {
        void MergeFrom(CodedInputStream input);

        void WriteTo(CodedOutputStream output);
    }

    public interface IMessage<T> : IMessage where T : IMessage<T>
    {
        T Clone();
    }

    public enum WireType { Varint = 0, Fixed64 = 1, LengthDelimited = 2, Fixed32 = 5 }

    public sealed class MessageParser<T> where T : IMessage<T>
    {
        private readonly Func<T> _factory;

        public MessageParser(Func<T> factory)
        {
            _factory = factory;
        }

        public T ParseFrom(byte[] data)
        {
            T message = _factory();
            message.MergeFrom(new CodedInputStream(data));
            return message;
        }

        public T ParseFrom(Stream input)
        {
            using var buffer = new MemoryStream();
            input.CopyTo(buffer);
            return ParseFrom(buffer.ToArray());
        }

        /// <summary>
        /// Reads one varint-length-prefixed message; default when the stream ends before it.
        /// </summary>
        public T ParseDelimitedFrom(Stream input)
        {
            ulong length = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = input.ReadByte();
                if (b < 0)
                {
                    // An empty stream gives default (null for messages) in this stub;
                    // Google.Protobuf throws InvalidProtocolBufferException when the length prefix
                    // is missing.
                    if (shift == 0)
                    {
                        return default;
                    }
                    throw new EndOfStreamException("Truncated message length.");
                }
                length |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80)
                {
                    break;
                }
            }
            var data = new byte[checked((int)length)];
            input.ReadExactly(data);
            return ParseFrom(data);
        }
    }

    public static class MessageExtensions
    {
        public static byte[] ToByteArray(this IMessage message)
        {
            var output = new CodedOutputStream();
            message.WriteTo(output);
            return output.ToArray();
        }

        public static void WriteDelimitedTo(this IMessage message, Stream output)
        {
            byte[] data = message.ToByteArray();
            var prefixed = new CodedOutputStream();
            prefixed.WriteRawVarint((ulong)data.Length);
            prefixed.WriteRawBytes(data);
            output.Write(prefixed.ToArray());
        }
    }

    /// <summary>
    /// Writes fields; scalar writers skip proto3 default values unless <c>always</c> is set (oneof
    /// members and presence fields).
    /// </summary>
    public sealed class CodedOutputStream
    {
        private readonly MemoryStream _buffer = new MemoryStream();

        public byte[] ToArray() => _buffer.ToArray();

        public void WriteTag(int fieldNumber, WireType wireType) =>
            WriteRawVarint(((ulong)fieldNumber << 3) | (ulong)wireType);

        public void WriteRawVarint(ulong value)
        {
            while (value >= 0x80)
            {
                _buffer.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            _buffer.WriteByte((byte)value);
        }

        public void WriteRawBytes(byte[] data) => _buffer.Write(data, 0, data.Length);

        public void WriteUInt64(int fieldNumber, ulong value, bool always = false)
        {
            if (value != 0 || always)
            {
                WriteTag(fieldNumber, WireType.Varint);
                WriteRawVarint(value);
            }
        }

        // Negative int32/enum values are sign-extended to ten bytes, as the format requires.
        public void WriteInt32(int fieldNumber, int value, bool always = false) =>
            WriteUInt64(fieldNumber, (ulong)(long)value, always);

        public void WriteInt64(int fieldNumber, long value, bool always = false) =>
            WriteUInt64(fieldNumber, (ulong)value, always);

        public void WriteBool(int fieldNumber, bool value, bool always = false) =>
            WriteUInt64(fieldNumber, value ? 1UL : 0UL, always);

        public void WriteFixed32(int fieldNumber, uint value, bool always = false)
        {
            if (value != 0 || always)
            {
                WriteTag(fieldNumber, WireType.Fixed32);
                Span<byte> bytes = stackalloc byte[4];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
                _buffer.Write(bytes);
            }
        }

        public void WriteBytes(int fieldNumber, byte[] value, bool always = false)
        {
            if (value != null && (value.Length > 0 || always))
            {
                WriteTag(fieldNumber, WireType.LengthDelimited);
                WriteRawVarint((ulong)value.Length);
                WriteRawBytes(value);
            }
        }

        public void WriteString(int fieldNumber, string value, bool always = false) =>
            WriteBytes(fieldNumber, value == null ? null : Encoding.UTF8.GetBytes(value), always);

        /// <summary>
        /// Writes a present (non-null) message, even an empty one.
        /// </summary>
        public void WriteMessage(int fieldNumber, IMessage message)
        {
            if (message != null)
            {
                WriteBytes(fieldNumber, message.ToByteArray(), always: true);
            }
        }
    }

    public sealed class CodedInputStream
    {
        private readonly byte[] _data;
        private int _position;
        private uint _lastTag;

        public CodedInputStream(byte[] data)
        {
            _data = data;
        }

        /// <summary>
        /// The next field's tag, or 0 at the end of the message.
        /// </summary>
        public uint ReadTag()
        {
            _lastTag = _position >= _data.Length ? 0 : (uint)ReadRawVarint();
            if (_lastTag != 0 && _lastTag >> 3 == 0)
            {
                throw new InvalidProtocolBufferException("Invalid tag 0 field number.");
            }
            return _lastTag;
        }

        public ulong ReadRawVarint()
        {
            ulong result = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadRawByte();
                result |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80)
                {
                    return result;
                }
            }
            throw new InvalidProtocolBufferException("Malformed varint.");
        }

        public uint ReadUInt32() => (uint)ReadRawVarint();

        public int ReadInt32() => (int)ReadRawVarint();

        public long ReadInt64() => (long)ReadRawVarint();

        public bool ReadBool() => ReadRawVarint() != 0;

        public int ReadEnum() => (int)ReadRawVarint();

        public uint ReadFixed32() => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(ReadRaw(4));

        public byte[] ReadBytes() => ReadRaw(checked((int)ReadRawVarint())).ToArray();

        public string ReadString() => Encoding.UTF8.GetString(ReadRaw(checked((int)ReadRawVarint())));

        public T ReadMessage<T>(MessageParser<T> parser) where T : IMessage<T> => parser.ParseFrom(ReadBytes());

        /// <summary>
        /// Skips the field whose tag was read last (an unknown field).
        /// </summary>
        public void SkipLastField()
        {
            // Group wire types (3 and 4) reach the default branch and throw here, whereas
            // Google.Protobuf skips a whole group.
            switch ((WireType)(_lastTag & 7))
            {
                case WireType.Varint:
                    ReadRawVarint();
                    break;
                case WireType.Fixed64:
                    ReadRaw(8);
                    break;
                case WireType.LengthDelimited:
                    ReadBytes();
                    break;
                case WireType.Fixed32:
                    ReadRaw(4);
                    break;
                default:
                    throw new InvalidProtocolBufferException($"Unsupported wire type in tag {_lastTag}.");
            }
        }

        private byte ReadRawByte() => ReadRaw(1)[0];

        private ReadOnlySpan<byte> ReadRaw(int count)
        {
            if (count < 0 || _data.Length - _position < count)
            {
                throw new InvalidProtocolBufferException("Message truncated.");
            }
            var span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }
    }

    public sealed class InvalidProtocolBufferException : IOException
    {
        public InvalidProtocolBufferException(string message) : base(message)
        {
        }
    }
}

namespace Google.Protobuf.Collections
{
    /// <summary>
    /// Deriving from List&lt;T&gt; means null elements are accepted; Google.Protobuf's
    /// RepeatedField is not a List&lt;T&gt; and throws ArgumentNullException when null is added.
    /// </summary>
    public sealed class RepeatedField<T> : List<T>
    {
    }
}

namespace Google.Protobuf.Reflection
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class OriginalNameAttribute : Attribute
    {
        public OriginalNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
