/*
 * Sends one request message and returns the server's reply. The message is turned into XML once,
 * then posted to each configured server from the container's IConfiguration in list order; the
 * first server whose reply parses as a Protocol ends the loop. Network, address and parse errors
 * are logged through the container's ILogger and the next server is tried.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using IPProtector.Scanner.DPI;
using IPProtectorCommon.Protocol;
using IPProtectorCommon.Tools;

namespace IPProtector.Models
{
    /// <summary>
    /// Posts the message in the Protocol wire form to the product's servers (every Servers entry
    /// but the scan API server), in order, and returns the first reply.
    /// </summary>
    internal class Communication : ICommunication
    {
        private const int Timeout = 30000;

        public Protocol SendReciveMessage(Protocol message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToXml());
            foreach (ServerElement server in Utils.Resolve<IConfiguration>().Servers)
            {
                // The scan API server speaks another protocol, so it is never asked.
                if (server.Name == APIScanServer.ServerName)
                    continue;

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server.Address);
                    request.Method = "POST";
                    request.ContentType = "text/xml; charset=utf-8";
                    // Applies to getting the request stream and to waiting for the response, 30
                    // seconds each.
                    request.Timeout = Timeout;
                    using (Stream requestStream = request.GetRequestStream())
                        requestStream.Write(body, 0, body.Length);

                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        return Protocol.FromXml(reader.ReadToEnd());
                }
                catch (Exception ex) when (ex is WebException || ex is SerializationException || ex is XmlException || ex is UriFormatException)
                {
                    Utils.Resolve<ILogger>().LogError("Server " + server.Address + " did not answer: " + ex.Message);
                }
            }
            // Null when the list is empty or every server failed.
            return null;
        }
    }
}
