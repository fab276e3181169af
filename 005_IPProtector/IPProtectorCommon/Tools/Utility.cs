using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace IPProtectorCommon.Tools
{
    public static class Utility
    {
        private const int ServerOnlineTimeout = 3000;

        /// <summary>
        /// The first characters of the MD5 of the user and machine names (the machine name alone
        /// when machineOnly), in upper-case hex; the same on every call.
        /// </summary>
        public static string GetUserAppId(bool machineOnly, int length)
        {
            string source = (machineOnly ? string.Empty : Environment.UserDomainName + "\\" + Environment.UserName + "@") + Environment.MachineName;
            using (MD5 md5 = MD5.Create())
            {
                string hash = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", string.Empty);
                return hash.Substring(0, Math.Min(length, hash.Length));
            }
        }

        public static void SaveResource(string fileFullName, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileFullName));
            File.WriteAllBytes(fileFullName, bytes);
        }

        /// <summary>
        /// runAsAdministrator starts through the runas verb, which asks the user to raise rights
        /// (it needs useShellExecute). Returns the started process, or null when none started.
        /// </summary>
        public static Process RunProcess(string fileName, string arguments, bool useShellExecute, bool runAsAdministrator, bool waitForExit, bool hideWindow)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = useShellExecute;
            if (runAsAdministrator)
                startInfo.Verb = "runas";
            if (hideWindow)
            {
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }

            Process process = Process.Start(startInfo);
            if (waitForExit && process != null)
                process.WaitForExit();
            return process;
        }

        /// <summary>
        /// Asks each host over HTTP in order; any HTTP answer, an error status too, counts as online.
        /// </summary>
        public static Uri GetServerOnline(string[] hosts)
        {
            foreach (string host in hosts)
            {
                Uri uri = new Uri(host.Contains("://") ? host : "http://" + host);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "HEAD";
                request.Timeout = ServerOnlineTimeout;
                try
                {
                    using (request.GetResponse())
                        return uri;
                }
                catch (WebException ex)
                {
                    if (ex.Response != null)
                    {
                        ex.Response.Close();
                        return uri;
                    }
                }
            }
            return null;
        }

        public static int GetActiveTcpConnections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Length;
        }

        /// <summary>
        /// The IPv4 addresses of this machine's interfaces, loopback left out, joined by ", ".
        /// </summary>
        public static string GetLocalIPs()
        {
            return string.Join(", ", NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .Select(a => a.ToString())
                .Distinct());
        }
    }
}
