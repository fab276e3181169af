// Stand-in for the product's server and for the scan API server, which cannot be had here.
// Usage: ServerStandIn {port} "{files folder}" ["{geo-IP table}"]. It answers on 127.0.0.1 only:
//   POST /        a Protocol message (IPProtectorCommon's wire form): CheckLicense is always
//                 refused (IsPro = false), SetCode is always refused, GetFiles answers every file
//                 of the files folder whose MD5 is not among the request's filesHashes.
//   GET /scan/{ip|city|isp|ports}   {"value":"..."}: the caller's address, its city and ISP from
//                 the geo-IP table (geoip.txt beside the program), and which of a list of commonly
//                 attacked TCP ports are open on the caller's address.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using IPProtectorCommon;
using IPProtectorCommon.Protocol;

namespace ServerStandIn
{
    class Program
    {
        static readonly int[] AttackedPorts = { 21, 22, 23, 25, 80, 110, 135, 139, 143, 443, 445, 1433, 3306, 3389, 5900, 8080 };
        static string filesFolder;
        static string[] geoTable;

        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            filesFolder = args[1];
            geoTable = File.ReadAllLines(args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "geoip.txt"));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        static void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string answer;
            if (path.StartsWith("/scan/"))
            {
                string value = Scan(path.Substring("/scan/".Length), context.Request.RemoteEndPoint.Address);
                answer = "{\"value\":\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                context.Response.ContentType = "application/json";
            }
            else
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    answer = Answer(Protocol.FromXml(reader.ReadToEnd())).ToXml();
                context.Response.ContentType = "text/xml; charset=utf-8";
            }
            byte[] body = Encoding.UTF8.GetBytes(answer);
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        static Protocol Answer(Protocol message)
        {
            Protocol reply = new Protocol();
            foreach (Protocol.Request request in message.Requests)
            {
                Console.WriteLine("Request " + request.Command);
                switch (request.Command)
                {
                    case "CheckLicense":
                        Protocol.Response licence = new Protocol.Response(request.Id, new Protocol.Status(Protocol.State.Failure, "No licence is registered for this user."));
                        Protocol.Value isPro = new Protocol.Value();
                        isPro.Params["IsPro"] = false;
                        licence.Values.Add(isPro);
                        reply.AddResponse(licence);
                        break;
                    case "SetCode":
                        reply.AddResponse(new Protocol.Response(request.Id, new Protocol.Status(Protocol.State.Failure, "The activation code was not accepted.")));
                        break;
                    case "GetFiles":
                        reply.AddResponse(GetFiles(request));
                        break;
                    default:
                        reply.AddResponse(new Protocol.Response(request.Id, new Protocol.Status(Protocol.State.Failure, "Unknown command " + request.Command + ".")));
                        break;
                }
            }
            return reply;
        }

        static Protocol.Response GetFiles(Protocol.Request request)
        {
            string[] knownHashes = ((request.Params["filesHashes"] as string) ?? string.Empty).Split(new[] { "$$" }, StringSplitOptions.RemoveEmptyEntries);
            Protocol.Response response = new Protocol.Response(request.Id, new Protocol.Status(Protocol.State.Success, string.Empty));
            foreach (string file in Directory.GetFiles(filesFolder).OrderBy(f => f))
            {
                byte[] bytes = File.ReadAllBytes(file);
                string hash;
                using (MD5 md5 = MD5.Create())
                    hash = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", string.Empty);
                if (knownHashes.Contains(hash))
                    continue;

                string name = Path.GetFileName(file);
                Protocol.Value value = new Protocol.Value();
                value.Params["fileName"] = name;
                value.Params["fileVersionNr"] = FileVersionInfo.GetVersionInfo(file).FileVersion ?? "1.0.0.0";
                value.Params["fileDistributionTypeId"] = 1;
                value.Params["fileLogicTypeId"] = (int)(name == "PrivacyProtectorUpdater.exe" ? DictionaryLogicType.Starter : DictionaryLogicType.Assembly);
                value.Params["fileHash"] = hash;
                value.SetValue(bytes, true);
                response.Values.Add(value);
            }
            response.Status.Description = response.Values.Count > 0 ? response.Values.Count + " new file(s) downloaded." : "No new files.";
            return response;
        }

        static string Scan(string command, IPAddress caller)
        {
            switch (command)
            {
                case "ip":
                    return caller.ToString();
                case "city":
                    return GeoLookup(caller, 1);
                case "isp":
                    return GeoLookup(caller, 2);
                case "ports":
                    return string.Join(", ", AttackedPorts.Where(port => IsOpen(caller, port)));
                default:
                    return string.Empty;
            }
        }

        static string GeoLookup(IPAddress address, int column)
        {
            uint ip = ToUInt(address);
            foreach (string line in geoTable.Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                string[] parts = line.Split('\t');
                string[] network = parts[0].Split('/');
                int prefix = int.Parse(network[1]);
                uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                if ((ip & mask) == (ToUInt(IPAddress.Parse(network[0])) & mask))
                    return parts[column];
            }
            return string.Empty;
        }

        static uint ToUInt(IPAddress address)
        {
            byte[] bytes = address.MapToIPv4().GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        static bool IsOpen(IPAddress address, int port)
        {
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    return client.ConnectAsync(address, port).Wait(500) && client.Connected;
                }
                catch (AggregateException)
                {
                    return false;
                }
            }
        }
    }
}
