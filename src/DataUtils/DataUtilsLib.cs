/*
 * Wraps BouncyCastle primitives in string and byte-array helpers: hex conversion,
 * SHA-512/SHA-256/MD5 digests, AES-CBC with padding, single-block RSA PKCS#1 operations, PEM
 * loading, RSA key pair generation and self-signed certificate creation. Each digest method feeds
 * the bytes in, finalizes into a buffer sized by the digest and renders it through GetHex as
 * uppercase hex. The AES and RSA methods that return bytes report failure by returning null and
 * storing the exception message in the public error field. Several string-returning methods
 * instead return the message text, with an empty string meaning success. The RSA and thumbprint
 * methods rely on LoadPem or LoadDataPem to turn PEM text into keys and certificates.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security.Certificates;

namespace DataUtils
{    
    /// <summary>
    /// Adapts a string to the IPasswordFinder callback that PemReader uses for encrypted PEM
    /// blocks; the char array is built once in the constructor and the same array is returned on
    /// every call.
    /// </summary>
    class PasswordFinder : IPasswordFinder
    {
        private char[] Password;

        public PasswordFinder(string pass)
        {
            Password = pass.ToCharArray();
        }

        public char[] GetPassword()
        {
            return Password;
        }
    }

    /// <summary>
    /// Apart from error, the class keeps no state between calls; error is never cleared on success,
    /// so it is only meaningful right after a method has returned null.
    /// </summary>
    public class CryptData
    {
        public string error = "";

        public CryptData()
        {
        }

        
        /// <summary>
        /// Appends two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF"; an empty
        /// array gives "".
        /// </summary>
        public string GetHex(byte[] bin)
        {
            string hex = "";
            foreach (byte b in bin)
            {
                hex += b.ToString("X2");
            }
            return hex;
        }

        /// <summary>
        /// Takes each even index and parses the two characters there as one byte, so "0AFF" gives
        /// {0x0A, 0xFF}; an odd-length string makes Substring throw at the last index and non-hex
        /// characters make Convert.ToByte throw.
        /// </summary>
        public byte[] HexToBin(string hex)
        {
            return Enumerable.Range(0, hex.Length)
             .Where(x => x % 2 == 0)
             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
             .ToArray();
        }
     
        /// <summary>
        /// SHA-512 over the UTF-8 bytes of the string, returned as 128 hex characters (64-byte
        /// digest); LicenseOperations compares this text with recovered signatures.
        /// </summary>
        public string GetHash(string str)
        {
            
            Sha512Digest sha512 = new Sha512Digest();
            byte[] bin = Encoding.UTF8.GetBytes(str);
            sha512.BlockUpdate(bin, 0, bin.Length);
            byte[] result = new byte[sha512.GetDigestSize()];
            sha512.DoFinal(result, 0);
            return GetHex(result);
            
        }

        /// <summary>
        /// Same SHA-512 as the string overload, so both agree when bin is the UTF-8 encoding of
        /// that string.
        /// </summary>
        public string GetHash(byte[] bin)
        {
            Sha512Digest sha512 = new Sha512Digest();
            sha512.BlockUpdate(bin, 0, bin.Length);
            byte[] result = new byte[sha512.GetDigestSize()];
            sha512.DoFinal(result, 0);
            return GetHex(result);
        }

        /// <summary>
        /// SHA-256 over the ASCII bytes; passing key.Length as the count works because ASCII
        /// encoding yields exactly one byte per character. The result is 64 hex characters.
        /// </summary>
        public string GetHashKey(string key)
        {
            Sha256Digest sha256 = new Sha256Digest();
            sha256.BlockUpdate(Encoding.ASCII.GetBytes(key), 0, key.Length);
            byte[] result = new byte[sha256.GetDigestSize()];
            sha256.DoFinal(result, 0);
            return GetHex(result);
        }

        /// <summary>
        /// SHA-256 of raw bytes as 64 hex characters, the same computation as GetHash256; the
        /// thumbprint methods use it.
        /// </summary>
        public string GetHashKeyBin(byte[] key)
        {
            Sha256Digest sha256 = new Sha256Digest();
            sha256.BlockUpdate(key, 0, key.Length);
            byte[] result = new byte[sha256.GetDigestSize()];
            sha256.DoFinal(result, 0);
            return GetHex(result);
        }

        /// <summary>
        /// Fills 32 bytes from a SecureRandom seeded by the OS crypto generator, giving an AES-256
        /// key of the size AESEncrypt and AESDecrypt expect.
        /// </summary>
        public byte[] GenKeyAES()
        {
            CryptoApiRandomGenerator gen = new CryptoApiRandomGenerator();
            SecureRandom random = new SecureRandom(gen);
            byte[] key = new byte[32];
            random.NextBytes(key);
            return key;
        }

        /// <summary>
        /// AES in CBC mode with PaddedBufferedBlockCipher's default PKCS7 padding; the IV is the
        /// first half of the key, so a 32-byte key gives a 16-byte IV, which is the AES block size.
        /// </summary>
        public byte[] AESEncrypt(byte[] bin, byte[] key)
        {
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesFastEngine()));           
            byte[] iv = new byte[key.Length / 2];
            Array.Copy(key, iv, key.Length / 2);
            ParametersWithIV kp = new ParametersWithIV(new KeyParameter(key), iv);
            cipher.Init(true, kp);
            // For encryption GetOutputSize already includes the padding block, e.g. 20 input bytes
            // give 32 and 32 give 48, so the buffer is returned at exactly this length.
            byte[] outBytes = new byte[cipher.GetOutputSize(bin.Length)];
            int length = cipher.ProcessBytes(bin, 0, bin.Length, outBytes, 0);
            // Only DoFinal is guarded: a failure there sets error and returns null, while
            // exceptions from Init or ProcessBytes reach the caller.
            try
            {
                cipher.DoFinal(outBytes, length);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
            return outBytes;
        }

        /// <summary>
        /// Mirror of AESEncrypt with the same key-derived IV, so decryption only works with the
        /// identical key.
        /// </summary>
        public byte[] AESDecrypt(byte[] bin, byte[] key)
        {
            PaddedBufferedBlockCipher cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new AesFastEngine()));
            byte[] iv = new byte[key.Length / 2];
            Array.Copy(key, iv, key.Length / 2);
            ParametersWithIV kp = new ParametersWithIV(new KeyParameter(key), iv);
            cipher.Init(false, kp);
            // For decryption the size estimate still counts the padding bytes that DoFinal strips,
            // so this buffer can be longer than the plaintext.
            byte[] outBytes = new byte[cipher.GetOutputSize(bin.Length)];
            int length = cipher.ProcessBytes(bin, 0, bin.Length, outBytes, 0);
            try
            {
                // DoFinal returns the bytes it wrote after removing padding, so the sum is the
                // true plaintext length; padding that does not check out, e.g. from a wrong key,
                // throws here and yields null.
                length += cipher.DoFinal(outBytes, length);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            }
            // Trims to the real length, e.g. 32 ciphertext bytes that held 20 plaintext bytes give
            // a 20-byte result.
            Array.Resize(ref outBytes, length);
            return outBytes;
        }

        /// <summary>
        /// Applies RSA PKCS#1 v1.5 with the private key from a PEM file and returns hex;
        /// DecryptDataPublicKey reverses it. Data is encoded as ASCII, so data.Length is also its
        /// byte count, and any failure, including the cast to a key pair, comes back as "ERROR: "
        /// plus the message.
        /// </summary>
        public string EncryptDataPrivateKey(string PathPrivateKey, string data, string password)
        {
            //проверка закрытого ключа          
            if (!File.Exists(PathPrivateKey))
            {
                return "ERROR: Закрытый ключ по указанному пути не найден";
            }
            try
            {
                Pkcs1Encoding cipher = new Pkcs1Encoding(new RsaEngine());
  
                AsymmetricCipherKeyPair keyPair = (AsymmetricCipherKeyPair)LoadPem(PathPrivateKey, password);     
                cipher.Init(true, keyPair.Private);
                // ProcessBlock handles a single block, so the data must fit in the modulus minus
                // 11 bytes of PKCS#1 v1.5 overhead, e.g. 501 bytes for a 4096-bit key; larger
                // input throws and is caught below.
                return GetHex(cipher.ProcessBlock(Encoding.ASCII.GetBytes(data), 0, data.Length));
            }
            catch (Exception e)
            {
                return ("ERROR: " + e.Message);
            }
        }

        /// <summary>
        /// Single-block RSA PKCS#1 v1.5 with the certificate's public key, under the same size
        /// limit; failures set error and return null.
        /// </summary>
        public byte[] EncryptDataPublicKey(Org.BouncyCastle.X509.X509Certificate Cert,byte[] data) 
        {
            try
            {
                Pkcs1Encoding cipher = new Pkcs1Encoding(new RsaEngine());
                cipher.Init(true, Cert.GetPublicKey());
                return cipher.ProcessBlock(data, 0, data.Length);
            }
            catch (Exception e)
            {
                error = e.Message;
                return null;
            } 
        }

        /// <summary>
        /// Reverses EncryptDataPrivateKey: hex is converted to bytes and data.Length/2 is the byte
        /// count HexToBin yields for an even-length string. Nothing is caught, so malformed hex or
        /// a non-matching key throws to the caller.
        /// </summary>
        public string DecryptDataPublicKey(Org.BouncyCastle.X509.X509Certificate Cert, string data)
        {
            Pkcs1Encoding cipher = new Pkcs1Encoding(new RsaEngine());
            cipher.Init(false, Cert.GetPublicKey());
            return Encoding.ASCII.GetString(cipher.ProcessBlock(HexToBin(data), 0, data.Length/2));
        }

        /// <summary>
        /// Inverse of EncryptDataPublicKey using the private key from a PEM file; failures store an
        /// "ERROR: "-prefixed message in error and return null.
        /// </summary>
        public byte[] DecryptDataPrivateKey(string PathPrivateKey, byte[] data, string password)
        {
            //проверка закрытого ключа          
            if (!File.Exists(PathPrivateKey))
            {
                error = "ERROR: Закрытый ключ по указанному пути не найден";
                return null;
            }
            try
            {
                Pkcs1Encoding cipher = new Pkcs1Encoding(new RsaEngine());    
                AsymmetricCipherKeyPair keyPair = (AsymmetricCipherKeyPair)LoadPem(PathPrivateKey, password);
                
                cipher.Init(false, keyPair.Private);
                return cipher.ProcessBlock(data, 0, data.Length);
            }
            catch (Exception e)
            {
                error = "ERROR: " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// Loads the key file purely as a check: an empty string means it loaded and cast to a key
        /// pair, any exception is returned as "ERROR: " plus its message.
        /// </summary>
        public string CheckKeyPassword(string PathPrivateKey, string password)
        {
            //проверка закрытого ключа          
            if (!File.Exists(PathPrivateKey))
            {
                return "ERROR: Закрытый ключ по указанному пути не найден";
            }
            try
            {
                AsymmetricCipherKeyPair keyPair = (AsymmetricCipherKeyPair)LoadPem(PathPrivateKey, password);                
                return "";
            }
            catch (Exception e)
            {
                return "ERROR: " + e.Message;
            }
        }

        /// <summary>
        /// Parses certificate PEM text and hashes its DER encoding with SHA-256, giving 64 hex
        /// characters; the cast throws if the PEM holds something other than a certificate.
        /// </summary>
        public string GetCertificateThumbprint(string CertText)
        {
           Org.BouncyCastle.X509.X509Certificate Certificate = (Org.BouncyCastle.X509.X509Certificate)LoadDataPem(CertText, null);
           byte[] SertBin = Certificate.GetEncoded();
           return GetHashKeyBin(SertBin);
        }

        public string GetCertificateThumbprint(Org.BouncyCastle.X509.X509Certificate Cert)
        {
            byte[] SertBin = Cert.GetEncoded();
            return GetHashKeyBin(SertBin);
        }
                
        /// <summary>
        /// Identical to GetHashKeyBin; GenHashPassword uses it.
        /// </summary>
        public string GetHash256(byte[] bin)
        {
            Sha256Digest hasher = new Sha256Digest();
            hasher.BlockUpdate(bin, 0, bin.Length);
            byte[] result = new byte[hasher.GetDigestSize()];
            hasher.DoFinal(result, 0);
            return GetHex(result);
        }

        /// <summary>
        /// Iterated salted SHA-256: first SHA-256(salt + UTF-8 password), then iteration further
        /// rounds of SHA-256(salt + ASCII of the previous hex string). With iteration 0 the result
        /// is the single first hash, with 2 it is the third hash; the result is always 64 hex
        /// characters.
        /// </summary>
        public string GenHashPassword(byte[] salt, int iteration, string pass)
        {                        
            byte[] bin = Encoding.UTF8.GetBytes(pass);
            byte[] saltPass = new byte[salt.Length + bin.Length];
            System.Array.Copy(salt, saltPass, salt.Length);
            System.Array.Copy(bin, 0, saltPass, salt.Length, bin.Length);
            string batch = GetHash256(saltPass);
            for (int i = 0; i < iteration; i++)
            {
                // batch is always 64 hex characters and ASCII gives one byte each, so this buffer
                // is exactly salt.Length + 64 bytes and fully filled.
                byte[] saltBatch = new byte[salt.Length + batch.Length];
                byte[] batchBin = Encoding.ASCII.GetBytes(batch);
                System.Array.Copy(salt, saltBatch, salt.Length);
                System.Array.Copy(batchBin, 0, saltBatch, salt.Length, batchBin.Length);
                batch = GetHash256(saltBatch);
            }
            return batch;
        }

        /// <summary>
        /// Reads the whole file and returns the first PEM object, whose type follows the block (a
        /// key pair for a private key, a key parameter for a public key, an X509Certificate for a
        /// certificate), so callers cast. A null or empty password means no PasswordFinder.
        /// </summary>
        public object LoadPem(string path, string password)
        {
            TextReader textReader = new StringReader(System.IO.File.ReadAllText(path));
            PemReader pemReader;
            if (String.IsNullOrEmpty(password))
            {
                pemReader = new PemReader(textReader);
            }
            else
            {
                pemReader = new PemReader(textReader, new PasswordFinder(password));
            }
            Object obj = pemReader.ReadObject();
            return obj;
        }

        /// <summary>
        /// Same as LoadPem but for PEM text already in memory; the password defaults to null for
        /// unencrypted blocks.
        /// </summary>
        public object LoadDataPem(string data, string password = null)
        {
            TextReader textReader = new StringReader(data);
            PemReader pemReader;
            if (String.IsNullOrEmpty(password))
            {
                pemReader = new PemReader(textReader);
            }
            else
            {
                pemReader = new PemReader(textReader, new PasswordFinder(password));
            }
            Object obj = pemReader.ReadObject();
            return obj;
        }

        /// <summary>
        /// Returns "" when the current local time lies inside the certificate's validity window,
        /// otherwise the message of the expired or not-yet-valid exception; other exceptions are
        /// not caught.
        /// </summary>
        public string CheckDateTimeCertificate(Org.BouncyCastle.X509.X509Certificate cert)
        {
            string text = "";
            try
            {
                //текущая дата
                DateTime dt = DateTime.Now;
                cert.CheckValidity(dt);
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateExpiredException ex)
            {
                // истек срок действия
                text = ex.Message;
            }
            catch (Org.BouncyCastle.Security.Certificates.CertificateNotYetValidException ex)
            {
                // еще не вступил в силу
                text = ex.Message;
            }
            return text;
        }
                
        /// <summary>
        /// MD5 over the Windows-1251 bytes of the string; converting from UTF-8 gives the same
        /// bytes as encoding straight to Windows-1251, and since that encoding is one byte per
        /// character, str.Length equals the byte count.
        /// </summary>
        public string GetHashMD5(string str)
        {
            Org.BouncyCastle.Crypto.Digests.MD5Digest hash = new Org.BouncyCastle.Crypto.Digests.MD5Digest();            
            Encoding UTF8 = Encoding.GetEncoding("UTF-8");
            Encoding Win1251 = Encoding.GetEncoding("Windows-1251");
            byte[] utf8Bytes = UTF8.GetBytes(str);
            hash.BlockUpdate(System.Text.Encoding.Convert(UTF8, Win1251, utf8Bytes), 0, str.Length);
            byte[] result = new byte[hash.GetDigestSize()];
            hash.DoFinal(result, 0);
            return GetHex(result);
        }

        /// <summary>
        /// Generates a 4096-bit RSA pair, writes the private key as AES-256-CBC encrypted PEM under
        /// Password and the public key as plain PEM. File names are PathFolder + Name + extension
        /// with no separator added, so PathFolder must end with one; "" means success, anything
        /// else is a message.
        /// </summary>
        public string GenKeyPairFile(string Name, string PathFolder, string Password)
        {
            if (string.IsNullOrEmpty(PathFolder))
            {
                return "Не указан путь к папке, для сохранения ключей";
            }

            if (string.IsNullOrEmpty(Password))
            {
                return "Не указан пароль";
            }
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 4096));
            AsymmetricCipherKeyPair keyPair = gen.GenerateKeyPair();
            StringWriter str = new StringWriter();
            PemWriter pemWrite = new PemWriter(str);
            pemWrite.WriteObject(keyPair.Private, "AES-256-CBC" , Password.ToCharArray(), new SecureRandom(new CryptoApiRandomGenerator()));
            pemWrite.Writer.Flush();
            string PrivateKey = str.ToString();
            StringWriter str1 = new StringWriter();
            PemWriter pemWrite1 = new PemWriter(str1);
            pemWrite1.WriteObject(keyPair.Public);
            pemWrite1.Writer.Flush();
            string PublicKey = str1.ToString();

            try
            {                
               System.IO.File.WriteAllText(PathFolder + Name + ".privatekey", PrivateKey);
               System.IO.File.WriteAllText(PathFolder + Name + ".publickey", PublicKey);
                
            } catch (Exception ex1)
            {
                return ex1.Message;
            }
            return "";
        }

        /// <summary>
        /// Builds a self-signed X.509 v3 certificate whose subject and issuer are both
        /// "CN=&lt;Issuer&gt; Root", with serial 1, the parsed validity dates and a SHA512WITHRSA
        /// signature from the private key. The private key PEM is read as encrypted with Password,
        /// the public key PEM as unencrypted; Cert stays null on every failure and "" is returned
        /// on success.
        /// </summary>
        public string GenCert(string PrivateKey, string PublicKey, string Password, string Issuer, string DateBegin, string DateEnd, out string Cert)
        {
            
            Cert = null;
            if (string.IsNullOrEmpty(PrivateKey))
            {
                return "Поле закрытого ключа не заполнено";                
            }

            if (string.IsNullOrEmpty(PublicKey))
            {
                return "Поле открытого ключа не заполнено";
            }

            if (string.IsNullOrEmpty(Password))
            {
                return "Не указан пароль";               
            }

            if (string.IsNullOrEmpty(Issuer))
            {
                return "Не указано кем и кому выдан сертификат";
            }

            try
            {
                StringReader reader = new StringReader(PrivateKey);
                PemReader readerPem = new PemReader(reader,new PasswordFinder(Password));
                AsymmetricKeyParameter privateKey = ((AsymmetricCipherKeyPair)readerPem.ReadObject()).Private;
                StringReader reader1 = new StringReader(PublicKey);
                PemReader readerPem1 = new PemReader(reader1);
                AsymmetricKeyParameter publicKey = (AsymmetricKeyParameter)readerPem1.ReadObject();
                AsymmetricCipherKeyPair pair = new AsymmetricCipherKeyPair(publicKey, privateKey);
                                
                X509Name name = new X509Name(string.Format("CN={0} Root", Issuer));

                BigInteger serialNo = new BigInteger("1", 10);

                X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
                DateTime dateB;
                // DateTime.TryParse uses the current culture, so the accepted date formats depend
                // on the machine's settings.
                if (!DateTime.TryParse(DateBegin, out dateB))
                {
                    return "Неверный формат даты начала действия сертификата";
                }                
                DateTime dateE;
                if (!DateTime.TryParse(DateEnd, out dateE))
                {
                    return "Неверный формат даты окончания действия сертификата";
                }
                gen.SetSerialNumber(serialNo);
                gen.SetIssuerDN(name);
                
                gen.SetNotAfter(dateE);
                gen.SetNotBefore(dateB);
                gen.SetSubjectDN(name);
                gen.SetPublicKey(pair.Public);
                ISignatureFactory factory = new Asn1SignatureFactory("SHA512WITHRSA", pair.Private, new SecureRandom(new CryptoApiRandomGenerator()));
                Org.BouncyCastle.X509.X509Certificate cert = gen.Generate(factory);
                TextWriter textWriter = new StringWriter();
                PemWriter pemWriter = new PemWriter(textWriter);
                pemWriter.WriteObject(cert);
                pemWriter.Writer.Flush();
                Cert = textWriter.ToString();
            }
            catch (Exception e)
            {
                return (e.Message);
            }
            return "";
        }
    }

    public delegate void LogWriteDelegat(string text, int typeError);
}
