/*
 * Models the XML message passed between the application and its server. A Protocol holds a status,
 * a list of Requests (id, command, named params) and a list of Responses (id, status, Values); a
 * Response is matched to its Request by GetResponse with the same id. Each Value carries its own
 * params plus an optional byte payload that may be GZip-compressed. ToXml and FromXml share one
 * static DataContractSerializer, so what one writes the other reads back as a full Protocol graph.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace IPProtectorCommon.Protocol
{
    /// <summary>
    /// One message between the application and the server: requests one way, responses with
    /// their values the other. ToXml/FromXml are its wire form; each param keeps its type
    /// (an int comes back an int, a bool a bool, bytes as bytes).
    /// </summary>
    [DataContract(Namespace = "")]
    public class Protocol
    {
        public enum State
        {
            Success,
            Failure
        }

        [DataContract(Namespace = "")]
        public class Status
        {
            [DataMember]
            public State State { get; set; }

            [DataMember]
            public string Description { get; set; }

            public Status(State state, string description)
            {
                State = state;
                Description = description;
            }
        }

        [DataContract(Namespace = "")]
        public class Param
        {
            [DataMember]
            public string Name { get; set; }

            [DataMember]
            public object Value { get; set; }

            public Param(string name, object value)
            {
                Name = name;
                Value = value;
            }
        }

        /// <summary>
        /// The indexer gives a param's value, or null when there is none of that name; setting
        /// it adds or replaces the param.
        /// </summary>
        [CollectionDataContract(Namespace = "", ItemName = "Param")]
        public class ParamsCollection : List<Param>
        {
            public object this[string name]
            {
                get
                {
                    // When several params share a name, which List.Add allows, the first one wins.
                    Param param = this.FirstOrDefault(p => p.Name == name);
                    return param == null ? null : param.Value;
                }
                set
                {
                    // Removing every param of that name before adding keeps at most one per name,
                    // and a replaced param moves to the end of the list.
                    RemoveAll(p => p.Name == name);
                    Add(new Param(name, value));
                }
            }

            public IEnumerable<Param> Values
            {
                get { return this; }
            }

            public void AddParam(Param param)
            {
                // Goes through the indexer, so adding a second param named "x" replaces the first
                // rather than keeping both.
                this[param.Name] = param.Value;
            }
        }

        [DataContract(Namespace = "")]
        public class Request
        {
            [DataMember]
            public string Id { get; set; }

            [DataMember]
            public string Command { get; set; }

            [DataMember]
            public ParamsCollection Params { get; set; }

            public Request(string id, string command)
            {
                Id = id;
                Command = command;
                Params = new ParamsCollection();
            }
        }

        [DataContract(Namespace = "")]
        public class Value
        {
            [DataMember]
            public ParamsCollection Params { get; set; }

            [DataMember]
            public byte[] BytesValue { get; set; }

            [DataMember]
            public bool IsCompressed { get; set; }

            public Value()
            {
                Params = new ParamsCollection();
            }

            /// <summary>
            /// The bytes, GZip-decompressed when decompress is set.
            /// </summary>
            public byte[] GetValue(bool decompress)
            {
                // Without decompress the stored bytes come back as they are, still compressed if
                // IsCompressed is set; a null payload is returned as null either way.
                if (!decompress || BytesValue == null)
                    return BytesValue;

                using (MemoryStream output = new MemoryStream())
                {
                    // The compressed bytes are read from a fresh stream over BytesValue, so
                    // BytesValue itself is left unchanged.
                    using (GZipStream gzip = new GZipStream(new MemoryStream(BytesValue), CompressionMode.Decompress))
                        gzip.CopyTo(output);
                    return output.ToArray();
                }
            }

            public void SetValue(byte[] bytes, bool compress)
            {
                // The flag is stored first so that a reader knows to call GetValue(true); it is
                // set even when the bytes are kept uncompressed.
                IsCompressed = compress;
                if (!compress)
                {
                    // The caller's array is stored as is, so later changes to it show through in
                    // BytesValue.
                    BytesValue = bytes;
                    return;
                }

                using (MemoryStream output = new MemoryStream())
                {
                    // leaveOpen keeps output usable after the GZipStream is disposed; the dispose
                    // at the end of this using flushes the last compressed block, so ToArray must
                    // come after it.
                    using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress, true))
                        gzip.Write(bytes, 0, bytes.Length);
                    BytesValue = output.ToArray();
                }
            }
        }

        [DataContract(Namespace = "")]
        public class Response
        {
            [DataMember]
            public string Id { get; set; }

            [DataMember]
            public Status Status { get; set; }

            [DataMember]
            public List<Value> Values { get; set; }

            public Response(string id, Status status)
            {
                Id = id;
                Status = status;
                Values = new List<Value>();
            }
        }

        [DataMember]
        public Status ProtocolStatus { get; set; }

        [DataMember]
        public List<Request> Requests { get; set; }

        [DataMember]
        public List<Response> Responses { get; set; }

        public Protocol()
        {
            // A new message starts as a success with an empty description; only a failing side
            // needs to change it.
            ProtocolStatus = new Status(State.Success, string.Empty);
            Requests = new List<Request>();
            Responses = new List<Response>();
        }

        public void AddRequest(Request request)
        {
            Requests.Add(request);
        }

        public void AddResponse(Response response)
        {
            Responses.Add(response);
        }

        /// <summary>
        /// Null when the message has no response with that id.
        /// </summary>
        public Response GetResponse(string id)
        {
            // When several responses share an id, the first added is returned.
            return Responses.FirstOrDefault(r => r.Id == id);
        }

        /// <summary>
        /// Built once for the Protocol type; the nested types reach it through the DataMember
        /// graph.
        /// </summary>
        private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Protocol));

        public string ToXml()
        {
            StringBuilder xml = new StringBuilder();
            // The XmlWriter must be disposed before ToString so that everything buffered is
            // flushed into the StringBuilder.
            using (XmlWriter writer = XmlWriter.Create(xml))
                serializer.WriteObject(writer, this);
            return xml.ToString();
        }

        public static Protocol FromXml(string xml)
        {
            // Malformed or foreign XML throws here (XmlException or SerializationException), which
            // the caller in Communication catches.
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                return (Protocol)serializer.ReadObject(reader);
        }
    }
}
