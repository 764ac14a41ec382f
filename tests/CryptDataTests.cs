using System;
using System.IO;
using System.Text;
using DataUtils;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests
{
    // одна пара ключей RSA 4096 на все тесты: её генерация занимает секунды
    public class KeyFixture : IDisposable
    {
        public const string Password = "pass-1";
        public string Folder { get; }
        public string PrivateKeyPath => Folder + "test.privatekey";
        public string PublicKeyPath => Folder + "test.publickey";
        public string GenKeyPairResult { get; }

        public KeyFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Folder);
            GenKeyPairResult = new CryptData().GenKeyPairFile("test", Folder, Password);
        }

        public string MakeCert(DateTime begin, DateTime end)
        {
            string cert;
            string result = new CryptData().GenCert(File.ReadAllText(PrivateKeyPath), File.ReadAllText(PublicKeyPath),
                Password, "Тест", begin.ToString(), end.ToString(), out cert);
            Assert.Equal("", result);
            return cert;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    public class CryptDataTests : IClassFixture<KeyFixture>
    {
        private readonly KeyFixture keys;
        private readonly CryptData cd = new CryptData();

        public CryptDataTests(KeyFixture keys)
        {
            this.keys = keys;
        }

        private X509Certificate LoadCert(DateTime begin, DateTime end)
        {
            return (X509Certificate)cd.LoadDataPem(keys.MakeCert(begin, end));
        }

        private X509Certificate ValidCert()
        {
            return LoadCert(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(30));
        }

        [Fact]
        public void HexRoundTrip()
        {
            Assert.Equal("00AB0F", cd.GetHex(new byte[] { 0x00, 0xAB, 0x0F }));
            Assert.Equal(new byte[] { 0x00, 0xAB, 0x0F }, cd.HexToBin("00AB0F"));
        }

        [Fact]
        public void DigestsGiveStandardVectors()
        {
            const string sha512 = "DDAF35A193617ABACC417349AE20413112E6FA4E89A97EA20A9EEEE64B55D39A2192992A274FC1A836BA3C23A3FEEBBD454D4423643CE80E2A9AC94FA54CA49F";
            const string sha256 = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
            byte[] abc = Encoding.ASCII.GetBytes("abc");
            Assert.Equal(sha512, cd.GetHash("abc"));
            Assert.Equal(sha512, cd.GetHash(abc));
            Assert.Equal(sha256, cd.GetHashKey("abc"));
            Assert.Equal(sha256, cd.GetHashKeyBin(abc));
            Assert.Equal(sha256, cd.GetHash256(abc));
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", cd.GetHashMD5("abc"));
        }

        [Fact]
        public void DigestsOfCyrillicTextCoverAllItsBytes()
        {
            Assert.Equal("544F0BA9E87F40E96803585FEDD81FE4BC7B544AF72257BBF6B75AE1A9175E607F93DAB61DF7EB1EDCD0E1EAEFCC997B3A4599D7C8AF10F451083244FF37495E", cd.GetHash("привет"));
            Assert.Equal("C2A05319FE7480C9A0CD530B2A3B47DD", cd.GetHashMD5("привет"));
        }

        [Fact]
        public void PasswordHashDependsOnEveryInput()
        {
            byte[] salt = { 1, 2, 3, 4 };
            string hash = cd.GenHashPassword(salt, 10, "secret");
            Assert.Equal(64, hash.Length);
            Assert.Equal(hash, cd.GenHashPassword(new byte[] { 1, 2, 3, 4 }, 10, "secret"));
            Assert.NotEqual(hash, cd.GenHashPassword(new byte[] { 1, 2, 3, 5 }, 10, "secret"));
            Assert.NotEqual(hash, cd.GenHashPassword(salt, 11, "secret"));
            Assert.NotEqual(hash, cd.GenHashPassword(salt, 10, "secreT"));
        }

        [Fact]
        public void AesRoundTripAndWrongKey()
        {
            byte[] key = cd.GenKeyAES();
            Assert.Equal(32, key.Length);
            Assert.NotEqual(key, cd.GenKeyAES());
            byte[] data = Encoding.UTF8.GetBytes("данные для шифрования");
            Assert.Equal(data, cd.AESDecrypt(cd.AESEncrypt(data, key), key));

            byte[] fixedKey = new byte[32];
            byte[] wrongKey = new byte[32];
            wrongKey[0] = 1;
            CryptData other = new CryptData();
            Assert.Null(other.AESDecrypt(cd.AESEncrypt(data, fixedKey), wrongKey));
            Assert.NotEqual("", other.error);
        }

        [Fact]
        public void GenKeyPairFileWritesEncryptedPrivateAndPublicKey()
        {
            Assert.Equal("", keys.GenKeyPairResult);
            string privateKey = File.ReadAllText(keys.PrivateKeyPath);
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", privateKey);
            Assert.Contains("DEK-Info: AES-256-CBC", privateKey);
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", File.ReadAllText(keys.PublicKeyPath));
            AsymmetricCipherKeyPair pair = (AsymmetricCipherKeyPair)cd.LoadPem(keys.PrivateKeyPath, KeyFixture.Password);
            Assert.Equal(pair.Public, cd.LoadPem(keys.PublicKeyPath, null));
        }

        [Fact]
        public void GenKeyPairFileNeedsFolderAndPassword()
        {
            string folder = Path.Combine(keys.Folder, "empty") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            Assert.Equal("Не указан путь к папке, для сохранения ключей", cd.GenKeyPairFile("k", "", "p"));
            Assert.Equal("Не указан пароль", cd.GenKeyPairFile("k", folder, ""));
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void CheckKeyPassword()
        {
            Assert.Equal("", cd.CheckKeyPassword(keys.PrivateKeyPath, KeyFixture.Password));
            Assert.StartsWith("ERROR: ", cd.CheckKeyPassword(keys.PrivateKeyPath, "wrong"));
            Assert.StartsWith("ERROR: ", cd.CheckKeyPassword(keys.Folder + "missing.privatekey", KeyFixture.Password));
        }

        [Fact]
        public void GenCertMakesSignedRootCertificate()
        {
            DateTime begin = DateTime.Parse(DateTime.Now.AddDays(-1).ToString());
            DateTime end = DateTime.Parse(DateTime.Now.AddDays(30).ToString());
            X509Certificate cert = LoadCert(begin, end);
            Assert.Equal("CN=Тест Root", cert.SubjectDN.ToString());
            Assert.Equal(cert.SubjectDN, cert.IssuerDN);
            Assert.Equal(begin.ToUniversalTime(), cert.NotBefore);
            Assert.Equal(end.ToUniversalTime(), cert.NotAfter);
            Assert.Equal("SHA-512withRSA", cert.SigAlgName);
            cert.Verify(((AsymmetricCipherKeyPair)cd.LoadPem(keys.PrivateKeyPath, KeyFixture.Password)).Public);
        }

        [Theory]
        [InlineData(0, "Поле закрытого ключа не заполнено")]
        [InlineData(1, "Поле открытого ключа не заполнено")]
        [InlineData(2, "Не указан пароль")]
        [InlineData(3, "Не указано кем и кому выдан сертификат")]
        [InlineData(4, "Неверный формат даты начала действия сертификата")]
        [InlineData(5, "Неверный формат даты окончания действия сертификата")]
        public void GenCertRefusesEmptyFieldsAndBadDates(int field, string message)
        {
            string[] args = { File.ReadAllText(keys.PrivateKeyPath), File.ReadAllText(keys.PublicKeyPath), KeyFixture.Password,
                "Тест", DateTime.Now.ToString(), DateTime.Now.AddDays(1).ToString() };
            args[field] = field < 4 ? "" : "не дата";
            string cert;
            Assert.Equal(message, cd.GenCert(args[0], args[1], args[2], args[3], args[4], args[5], out cert));
            Assert.Null(cert);
        }

        [Fact]
        public void LoadCertificateAndThumbprint()
        {
            string pem = keys.MakeCert(DateTime.Now.AddDays(-1), DateTime.Now.AddDays(30));
            File.WriteAllText(keys.Folder + "cert.pem", pem);
            X509Certificate fromFile = (X509Certificate)cd.LoadPem(keys.Folder + "cert.pem", null);
            Assert.Equal(fromFile, cd.LoadDataPem(pem));
            Assert.Equal(cd.GetHashKeyBin(fromFile.GetEncoded()), cd.GetCertificateThumbprint(pem));
            Assert.Equal(cd.GetCertificateThumbprint(pem), cd.GetCertificateThumbprint(fromFile));
            Assert.IsType<AsymmetricCipherKeyPair>(cd.LoadDataPem(File.ReadAllText(keys.PrivateKeyPath), KeyFixture.Password));
        }

        [Fact]
        public void CheckDateTimeCertificate()
        {
            Assert.Equal("", cd.CheckDateTimeCertificate(ValidCert()));
            X509Certificate expired = LoadCert(DateTime.Now.AddDays(-10), DateTime.Now.AddDays(-1));
            Assert.NotEqual("", cd.CheckDateTimeCertificate(expired));
            X509Certificate future = LoadCert(DateTime.Now.AddDays(1), DateTime.Now.AddDays(10));
            Assert.NotEqual("", cd.CheckDateTimeCertificate(future));
        }

        [Fact]
        public void PrivateKeyToCertificate()
        {
            X509Certificate cert = ValidCert();
            string hex = cd.EncryptDataPrivateKey(keys.PrivateKeyPath, "secret text", KeyFixture.Password);
            Assert.Equal("secret text", cd.DecryptDataPublicKey(cert, hex));
            Assert.StartsWith("ERROR: ", cd.EncryptDataPrivateKey(keys.Folder + "missing.privatekey", "x", KeyFixture.Password));
            Assert.StartsWith("ERROR: ", cd.EncryptDataPrivateKey(keys.PrivateKeyPath, "x", "wrong"));
        }

        [Fact]
        public void CertificateToPrivateKey()
        {
            byte[] data = { 1, 2, 3, 200 };
            byte[] encrypted = cd.EncryptDataPublicKey(ValidCert(), data);
            Assert.Equal(data, cd.DecryptDataPrivateKey(keys.PrivateKeyPath, encrypted, KeyFixture.Password));

            CryptData missing = new CryptData();
            Assert.Null(missing.DecryptDataPrivateKey(keys.Folder + "missing.privatekey", encrypted, KeyFixture.Password));
            Assert.StartsWith("ERROR: ", missing.error);
            CryptData wrong = new CryptData();
            Assert.Null(wrong.DecryptDataPrivateKey(keys.PrivateKeyPath, encrypted, "wrong"));
            Assert.StartsWith("ERROR: ", wrong.error);
        }
    }
}
