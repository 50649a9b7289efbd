// Stand-in for Lextm.SharpSnmpLib, which the package registry does not serve.
// Only the members that PRIVITEC.SNMP.Library calls, written from those callers:
// SNMPv1 Get / GetNext / subtree walk, BER-encoded over UDP.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Lextm.SharpSnmpLib.Messaging;

namespace Lextm.SharpSnmpLib
{
    /// <summary>
    /// Only V1 exists in this stub, while the library also defines V2 (1) and V3 (3).
    /// </summary>
    public enum VersionCode { V1 = 0 }

    public enum SnmpType
    {
        Integer32 = 0x02, OctetString = 0x04, Null = 0x05, ObjectIdentifier = 0x06, Sequence = 0x30,
        IPAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Opaque = 0x44, Counter64 = 0x46,
        NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82,
        GetRequestPdu = 0xA0, GetNextRequestPdu = 0xA1, GetResponsePdu = 0xA2
    }

    public interface ISnmpData
    {
        SnmpType TypeCode { get; }

        /// <summary>The whole BER encoding: tag, length and content.</summary>
        byte[] ToBytes();
    }

    public interface ISnmpPdu
    {
        IList<Variable> Variables { get; }
    }

    /// <summary>Any BER value; its text follows its tag.</summary>
    public class SnmpData : ISnmpData
    {
        protected readonly byte[] content;

        public SnmpData(SnmpType type, byte[] content)
        {
            TypeCode = type;
            this.content = content;
        }

        public SnmpType TypeCode { get; }

        public byte[] ToBytes()
        {
            return Ber.Encode((byte)TypeCode, content);
        }

        public override string ToString()
        {
            switch (TypeCode)
            {
                case SnmpType.OctetString:
                case SnmpType.Opaque:
                    return Encoding.UTF8.GetString(content);
                case SnmpType.Integer32:
                    return Ber.ToInteger(content, true).ToString();
                case SnmpType.Counter32:
                case SnmpType.Gauge32:
                case SnmpType.TimeTicks:
                case SnmpType.Counter64:
                    return Ber.ToInteger(content, false).ToString();
                case SnmpType.IPAddress:
                    return string.Join(".", content);
                case SnmpType.ObjectIdentifier:
                    return ObjectIdentifier.Decode(content);
                default:
                    return TypeCode.ToString();
            }
        }
    }

    public class OctetString : SnmpData
    {
        public OctetString(string text) : this(Encoding.UTF8.GetBytes(text))
        {
        }

        public OctetString(byte[] raw) : base(SnmpType.OctetString, raw)
        {
        }

        /// <summary>The content alone, without tag and length.</summary>
        public byte[] GetRaw()
        {
            return content;
        }
    }

    public class ObjectIdentifier : SnmpData
    {
        private readonly string dotted;

        public ObjectIdentifier(string dotted) : base(SnmpType.ObjectIdentifier, Encode(dotted))
        {
            this.dotted = dotted.Trim('.');
        }

        public override string ToString()
        {
            return dotted;
        }

        private static byte[] Encode(string dotted)
        {
            uint[] arcs = dotted.Trim('.').Split('.').Select(uint.Parse).ToArray();
            var bytes = new List<byte> { (byte)(40 * arcs[0] + (arcs.Length > 1 ? arcs[1] : 0)) };
            foreach (uint arc in arcs.Skip(2))
            {
                var chunk = new Stack<byte>();
                uint rest = arc;
                chunk.Push((byte)(rest & 0x7F));
                while ((rest >>= 7) > 0)
                {
                    chunk.Push((byte)(0x80 | (rest & 0x7F)));
                }
                bytes.AddRange(chunk);
            }
            return bytes.ToArray();
        }

        internal static string Decode(byte[] content)
        {
            var arcs = new List<ulong> { (ulong)content[0] / 40, (ulong)content[0] % 40 };
            ulong arc = 0;
            for (int i = 1; i < content.Length; i++)
            {
                arc = (arc << 7) | (uint)(content[i] & 0x7F);
                if ((content[i] & 0x80) == 0)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return string.Join(".", arcs);
        }
    }

    public class Variable
    {
        public Variable(ObjectIdentifier id) : this(id, new SnmpData(SnmpType.Null, new byte[0]))
        {
        }

        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }

    internal static class Ber
    {
        public static byte[] Encode(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(p => p).ToArray();
            var bytes = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                bytes.Add((byte)content.Length);
            }
            else
            {
                byte[] length = BitConverter.GetBytes(content.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                bytes.Add((byte)(0x80 | length.Length));
                bytes.AddRange(length);
            }
            bytes.AddRange(content);
            return bytes.ToArray();
        }

        public static byte[] Integer(long value)
        {
            var bytes = BitConverter.GetBytes(value).Reverse().ToList();
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
            {
                bytes.RemoveAt(0);
            }
            return Encode((byte)SnmpType.Integer32, bytes.ToArray());
        }

        public static long ToInteger(byte[] content, bool signed)
        {
            long value = signed && content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            foreach (byte b in content)
            {
                value = value * 256 + b;
            }
            return value;
        }

        /// <summary>Reads one tag-length-value at <paramref name="pos"/> and moves past it.</summary>
        public static byte[] Read(byte[] data, ref int pos, out byte tag)
        {
            tag = data[pos++];
            int length = data[pos++];
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                for (int i = 0; i < count; i++)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            byte[] content = new byte[length];
            Array.Copy(data, pos, content, 0, length);
            pos += length;
            return content;
        }
    }
}

namespace Lextm.SharpSnmpLib.Messaging
{
    public enum WalkMode { Default, WithinSubtree }

    /// <summary>No answer came in time.</summary>
    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>The agent answered with an error status.</summary>
    public class ErrorException : Exception
    {
        public ErrorException(string message) : base(message)
        {
        }
    }

    public interface ISnmpMessage
    {
        ISnmpPdu Pdu();
    }

    internal class ResponseMessage : ISnmpMessage, ISnmpPdu
    {
        public int RequestId;
        public int ErrorStatus;

        public IList<Variable> Variables { get; } = new List<Variable>();

        public ISnmpPdu Pdu()
        {
            return this;
        }

        public static ResponseMessage Parse(byte[] data)
        {
            int pos = 0;
            byte tag;
            byte[] message = Ber.Read(data, ref pos, out tag);
            pos = 0;
            Ber.Read(message, ref pos, out tag); // version
            Ber.Read(message, ref pos, out tag); // community
            byte[] pdu = Ber.Read(message, ref pos, out tag);
            pos = 0;
            var response = new ResponseMessage
            {
                RequestId = (int)Ber.ToInteger(Ber.Read(pdu, ref pos, out tag), true),
                ErrorStatus = (int)Ber.ToInteger(Ber.Read(pdu, ref pos, out tag), true)
            };
            Ber.Read(pdu, ref pos, out tag); // error index
            byte[] bindings = Ber.Read(pdu, ref pos, out tag);
            pos = 0;
            while (pos < bindings.Length)
            {
                byte[] binding = Ber.Read(bindings, ref pos, out tag);
                int inner = 0;
                string id = ObjectIdentifier.Decode(Ber.Read(binding, ref inner, out tag));
                byte[] value = Ber.Read(binding, ref inner, out tag);
                response.Variables.Add(new Variable(new ObjectIdentifier(id), tag == (byte)SnmpType.OctetString ? new OctetString(value) : new SnmpData((SnmpType)tag, value)));
            }
            return response;
        }
    }

    public class GetNextRequestMessage
    {
        private static int lastRequestId = Environment.TickCount & 0xFFFF;
        private readonly SnmpType pduType;
        private readonly int requestId;
        private readonly OctetString community;
        private readonly IList<Variable> variables;

        /// <summary>
        /// The version argument is ignored here and every message goes out as SNMPv1, unlike the
        /// library, which encodes the version it is given.
        /// </summary>
        public GetNextRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
            : this(SnmpType.GetNextRequestPdu, requestId, community, variables)
        {
        }

        internal GetNextRequestMessage(SnmpType pduType, int requestId, OctetString community, IList<Variable> variables)
        {
            this.pduType = pduType;
            // A request id of 0 is replaced by a fresh one counted up from lastRequestId, unlike
            // the library, which sends the id as given.
            this.requestId = requestId != 0 ? requestId : System.Threading.Interlocked.Increment(ref lastRequestId);
            this.community = community;
            this.variables = variables;
        }

        public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
        {
            byte[] bindings = variables.SelectMany(v => Ber.Encode((byte)SnmpType.Sequence, v.Id.ToBytes(), v.Data.ToBytes())).ToArray();
            byte[] pdu = Ber.Encode((byte)pduType, Ber.Integer(requestId), Ber.Integer(0), Ber.Integer(0),
                Ber.Encode((byte)SnmpType.Sequence, bindings));
            byte[] request = Ber.Encode((byte)SnmpType.Sequence, Ber.Integer((int)VersionCode.V1), community.ToBytes(), pdu);

            using (var udp = new UdpClient(receiver.AddressFamily))
            {
                udp.Send(request, request.Length, receiver);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                while (true)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0 || !udp.Client.Poll(left * 1000, SelectMode.SelectRead))
                    {
                        throw new TimeoutException("No answer from " + receiver + " within " + timeout + " ms");
                    }
                    IPEndPoint sender = null;
                    byte[] answer;
                    try
                    {
                        answer = udp.Receive(ref sender);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    ResponseMessage response;
                    try
                    {
                        response = ResponseMessage.Parse(answer);
                    }
                    catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException)
                    {
                        continue;
                    }
                    if (response.RequestId == requestId)
                    {
                        return response;
                    }
                }
            }
        }
    }

    public static class Messenger
    {
        /// <summary>
        /// The version argument is ignored and only SNMPv1 is sent, unlike the library; as there, a
        /// non-zero error status throws ErrorException.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            var response = (ResponseMessage)new GetNextRequestMessage(SnmpType.GetRequestPdu, 0, community, variables).GetResponse(timeout, endpoint);
            if (response.ErrorStatus != 0)
            {
                throw new ErrorException("Error status " + response.ErrorStatus + " from " + endpoint);
            }
            return response.Variables;
        }

        /// <summary>
        /// As in Get, the version argument has no effect here: each step is an SNMPv1 GetNext.
        /// </summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            string subtree = table.ToString() + ".";
            ObjectIdentifier seed = table;
            int count = 0;
            while (true)
            {
                var response = (ResponseMessage)new GetNextRequestMessage(0, version, community, new List<Variable> { new Variable(seed) }).GetResponse(timeout, endpoint);
                if (response.ErrorStatus != 0 || response.Variables.Count == 0)
                {
                    return count;
                }
                Variable next = response.Variables[0];
                if (next.Data.TypeCode == SnmpType.EndOfMibView || (mode == WalkMode.WithinSubtree && !next.Id.ToString().StartsWith(subtree)))
                {
                    return count;
                }
                list.Add(next);
                count++;
                seed = next.Id;
            }
        }
    }
}
