// Stand-in for Windows' DPAPI configuration protection (DpapiProtectedConfigurationProvider),
// which Mono lacks. It is declared under the name "DPAPIProtection" in the running program's
// .config. Like DPAPI's machine scope it ties the data to this machine: AES with a key derived
// from the machine name, a fresh IV per section, written as <EncryptedData>/<CipherValue>.
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DpapiProtectionStandIn
{
    public class DpapiProtectedConfigurationProvider : ProtectedConfigurationProvider
    {
        private static byte[] Key()
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes("DPAPIProtection@" + Environment.MachineName));
        }

        public override XmlNode Encrypt(XmlNode node)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key();
                byte[] plain = Encoding.UTF8.GetBytes(node.OuterXml);
                using (MemoryStream cipher = new MemoryStream())
                {
                    cipher.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(cipher, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        crypto.Write(plain, 0, plain.Length);

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml("<EncryptedData><CipherData><CipherValue>" + Convert.ToBase64String(cipher.ToArray()) + "</CipherValue></CipherData></EncryptedData>");
                    return doc.DocumentElement;
                }
            }
        }

        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            byte[] cipher = Convert.FromBase64String(encryptedNode.SelectSingleNode("//CipherValue").InnerText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key();
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(cipher, iv, iv.Length);
                aes.IV = iv;
                using (MemoryStream plain = new MemoryStream())
                {
                    using (CryptoStream crypto = new CryptoStream(plain, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        crypto.Write(cipher, iv.Length, cipher.Length - iv.Length);

                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(Encoding.UTF8.GetString(plain.ToArray()));
                    return doc.DocumentElement;
                }
            }
        }
    }
}
