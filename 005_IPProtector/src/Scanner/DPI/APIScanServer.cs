using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using IPProtector.JsonProtocol;
using IPProtector.Models;
using IPProtectorCommon.Tools;

namespace IPProtector.Scanner.DPI
{
    /// <summary>
    /// Asks the scan API server, the "ScanApi" entry of the Servers settings, what it sees of this
    /// machine: GET {address}{command} answers an ApiScanAnswer in JSON.
    /// </summary>
    class APIScanServer
    {
        internal enum ApiServerCommand { ip, city, ports, isp }

        internal const string ServerName = "ScanApi";
        private const int Timeout = 10000;

        /// <summary>
        /// The value, "" when the server has none, null when the server cannot be reached.
        /// </summary>
        internal string HandleRequest(ApiServerCommand command)
        {
            ServerElement server = Utils.Resolve<IConfiguration>().Servers[ServerName];
            if (server == null)
                return null;

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server.Address + command);
                request.Timeout = Timeout;
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    ApiScanAnswer answer = (ApiScanAnswer)new DataContractJsonSerializer(typeof(ApiScanAnswer)).ReadObject(stream);
                    return answer.Value ?? string.Empty;
                }
            }
            catch (Exception ex) when (ex is WebException || ex is SerializationException || ex is UriFormatException)
            {
                Utils.Resolve<ILogger>().LogError("Scan API server " + server.Address + " - " + command + ": " + ex.Message);
                return null;
            }
        }
    }
}
