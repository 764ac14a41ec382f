/*
 * Loads License.xml, unpacks a pool of named AES keys, checks the file's signature and validity
 * period, and then decrypts strings and files with those keys. LicenseLoad must run first: it
 * fills the static fields (certificate PEM, signature, text to verify) and KeyList that
 * LicenseCheck, StringDeCrypt and DecryptFile read. The license blob and encrypted files share one
 * hybrid layout: length-prefixed fields, an AES key recovered through RSA with the certificate's
 * public key, then AES-decrypted content. Failures show a message box and in most paths end the
 * process through Environment.Exit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.IO;
using DataUtils;
using Org.BouncyCastle.X509;

namespace LicenseLib
{
    public class LicenseOperations
    {
        public static string ClientName { get; set; }
        public static string ProgramName { get; set; }
        public static DateTime DateBeg { get; set; }
        public static DateTime DateEnd { get; set; }
       
        private static string PublicKey { get; set; }

        /// <summary>
        /// Named AES keys filled by LoadData; cleared at the start of LicenseLoad so a reload does
        /// not hit duplicate-key exceptions from Add.
        /// </summary>
        private static Dictionary<string, byte[]> KeyList = new Dictionary<string, byte[]>();         

        static CryptData cd = new CryptData();

        /// <summary>
        /// LicenseData holds the hex blob, Sign the hex signature and DocForChkSign the XML text
        /// with the signature blanked, all set by LicenseLoad.
        /// </summary>
        static string LicenseData = "";
        static string Sign = "";
        static string DocForChkSign = "";
                
        /// <summary>
        /// Reads four bytes in the machine's byte order via BitConverter; the count returned by
        /// Read is not checked, so missing bytes stay zero.
        /// </summary>
        private static int ReadInt(MemoryStream stream)
        {
            byte[] buf = new byte[4];
            stream.Read(buf, 0, 4);
            return BitConverter.ToInt32(buf, 0);
        }
        /// <summary>
        /// Length-prefixed ASCII string, e.g. bytes 03 00 00 00 61 62 63 give "abc".
        /// </summary>
        private static string ReadString(MemoryStream stream)
        {
            int len = ReadInt(stream);
            byte[] buf = new byte[len];
            stream.Read(buf, 0, len);
            return System.Text.Encoding.ASCII.GetString(buf);
        }

        private static byte[] ReadBytes(MemoryStream stream)
        {
            int len = ReadInt(stream);
            byte[] buf = new byte[len];
            stream.Read(buf, 0, len);
            return buf;
        }

        /// <summary>
        /// Blob layout: certificate PEM, then the RSA-encrypted AES key as a hex string, then the
        /// AES data. The key decrypts with the certificate's public key to Base64 text that decodes
        /// to the AES key; the decrypted payload is a count followed by that many (name, key bytes)
        /// pairs. A null from AESDecrypt makes the MemoryStream constructor throw, and repeated
        /// names throw from Add; both reach LicenseLoad's catch.
        /// </summary>
        private static void LoadData()
        {
            MemoryStream ms = new MemoryStream(cd.HexToBin(LicenseData));                                          
            PublicKey = ReadString(ms);
            string KeyBin = ReadString(ms); //ключ для AES зашифрованный открытым ключом
            byte[] DataAES = ReadBytes(ms); //данные зашифрованные AES

            byte[] KeyAES = Convert.FromBase64String(cd.DecryptDataPublicKey((Org.BouncyCastle.X509.X509Certificate)cd.LoadDataPem(PublicKey), KeyBin));
            byte[] DeCryptData = cd.AESDecrypt(DataAES, KeyAES);
            MemoryStream dc = new MemoryStream(DeCryptData);
            int Kolp = ReadInt(dc);
            for (int i = 0; i< Kolp; i++)
            {
                string key = ReadString(dc);
                byte[] Value = ReadBytes(dc);
                KeyList.Add(key, Value);
            }
        }

        //загрузка лицензии
        public static void LicenseLoad()
        {
            // License.xml is resolved against the current working directory; a missing element or
            // attribute below throws NullReferenceException and ends in the catch.
            try
            {
                KeyList.Clear();
                if (!File.Exists("License.xml"))
                {
                    MessageBox.Show("Программа не активирована", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Environment.Exit(0);
                    return;
                    //файл лицензии отсутствует
                }
                XDocument xml = XDocument.Load("License.xml");       
                XElement LicenseFile = xml.Root;
                ClientName = LicenseFile.Element("ClientName").Attribute("Name").Value;
                ProgramName = LicenseFile.Element("ProgramName").Attribute("Name").Value;                

                XElement License = LicenseFile.Element("License");
                DateBeg = DateTime.Parse(License.Element("DateBegin").Attribute("Date").Value);
                DateEnd = DateTime.Parse(License.Element("DateEnd").Attribute("Date").Value);
                LicenseData = License.Element("LicenseData").Attribute("Data").Value;

                Sign = LicenseFile.Element("Sign").Attribute("Data").Value; //подпись
                // Blanking the signature before serialising keeps the signature's own value out of
                // the text LicenseCheck hashes.
                LicenseFile.Element("Sign").SetAttributeValue("Data", "");
                DocForChkSign = xml.ToString();

                //загрузка пула ключей            
                LoadData();
            }
            
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(0);              
            }
        }

        /// <summary>
        /// Compares the text recovered from Sign with the certificate's public key against the
        /// uppercase SHA-512 hex of DocForChkSign, as an exact string match. The date check uses
        /// the certificate's validity, not DateBeg/DateEnd, and exceptions here are not caught.
        /// </summary>
        public static void LicenseCheck()
        {            
            //проверка установленной лицензии
                                
            Org.BouncyCastle.X509.X509Certificate cert =(Org.BouncyCastle.X509.X509Certificate)cd.LoadDataPem(PublicKey);
            string sign = cd.DecryptDataPublicKey(cert, Sign);
            string hash = cd.GetHash(DocForChkSign);
            if (sign != hash)
            {
                MessageBox.Show("Программа не активирована", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.Exit(0);
                //подпись не верна
                return;
            } else
            {
                string ValidityDatetime = cd.CheckDateTimeCertificate(cert);
                if (!String.IsNullOrEmpty(ValidityDatetime))
                {
                    MessageBox.Show("Время лицензии ещё не началось либо уже завершилось", "Предупреждение", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Environment.Exit(0);
                    return;                    
                }                 
            }            
        }

        /// <summary>
        /// Decodes Base64 and AES-decrypts with the named key; an unknown name throws
        /// KeyNotFoundException, and NUL characters are trimmed from both ends after decoding with
        /// the platform's default encoding.
        /// </summary>
        public static string StringDeCrypt(string KeyIndex, string text)
        {
            byte[] bin = Convert.FromBase64String(text);
            byte[] DeCrypt = cd.AESDecrypt(bin, KeyList[KeyIndex]);
            return Encoding.Default.GetString(DeCrypt).Trim('\0');
        }

        /// <summary>
        /// File layout: hex RSA-wrapped AES key string, then AES bytes; inside are the content
        /// bytes followed by a hex signature checked against SHA-512 of the content. A mismatch
        /// exits the process, while other exceptions only show a box and return null.
        /// </summary>
        public static byte[] DecryptFile(string path)
        {
            try
            {

                Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)cd.LoadDataPem(PublicKey);
                MemoryStream ms2 = new MemoryStream(File.ReadAllBytes(path));                
                string KeyBin = ReadString(ms2); //ключ для AES зашифрованный открытым ключом
                byte[] Data = ReadBytes(ms2); //данные зашифрованные AES
                byte[] AESKey = Convert.FromBase64String(cd.DecryptDataPublicKey(cert, KeyBin));
                byte[] DeCryptData = cd.AESDecrypt(Data, AESKey);
                MemoryStream ms = new MemoryStream(DeCryptData);
                byte[] MainData = ReadBytes(ms);
                string Sign = ReadString(ms);                
                string sign = cd.DecryptDataPublicKey(cert, Sign);
                string hash = cd.GetHash(MainData);
                if (sign != hash)
                {
                    MessageBox.Show("Неверная подпись у модуля " + path, "Ошибка проверки подписи", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.Exit(0);
                    return null;
                }
                return MainData;            
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }
    }
}
