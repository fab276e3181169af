using System.Runtime.Serialization;

namespace IPProtector.JsonProtocol
{
    /// <summary>
    /// The scan API server's answer to one command, e.g. {"value":"127.0.0.1"}.
    /// </summary>
    [DataContract]
    class ApiScanAnswer
    {
        [DataMember(Name = "value")]
        public string Value { get; set; }
    }
}
