/*
 * Manages a per-machine license kept as one Base64 line in lic.lic. A payload of serial, email,
 * auth code and options joined by '|' is hex-encoded, then sealed with AES-256-CBC and an
 * HMAC-SHA256 tag, using keys derived from the AppID and the value HDDSerial.GetSerial returns for
 * it, so a file made for one AppID and serial fails to open under another. Setting AppID refreshes
 * that value. Reading IsAuthorized re-reads and checks the file, and on a match writes a signed
 * LicenseInfo row to a SQLite database before filling the customer properties.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;


namespace BlackBox
{
    public class SoftwareLock
    {
        private bool _isAuthorized;
        public static bool m_bAuthorized = false;
        public static string m_sOptions = string.Empty;
        private object syncRoot = new object();
        protected string _AppID = string.Empty;
        protected string _AuthCode = string.Empty;
        protected string _CustEmail = string.Empty;
        protected string _CustOptions = string.Empty;
        protected string _DiskSerial = string.Empty;
        protected string _EncryptedLicense;
        private static string appPath = string.Empty;

        private static string _mstrConn = "Data Source=203.0.113.10;Initial Catalog=Software;User ID=<db_user>;Password=<db_password>;Integrated Security=False;MultipleActiveResultSets=True;TrustServerCertificate=True;";

        public SoftwareLock()
        {
        }


        /// <summary>
        /// Returns the static connection string held in _mstrConn; no code shown here opens it.
        /// </summary>
        public string ZConnectionString
        {
            get { return _mstrConn; }
        }

        /// <summary>
        /// Not cached: each read calls HDDSerial.GetSerial again and re-reads and decrypts lic.lic,
        /// and on a valid file also writes the SQLite row, so reading it has file and database side
        /// effects.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                // A null AppID is passed as an empty string, so the serial lookup always gets a
                // non-null argument.
                _DiskSerial = HDDSerial.GetSerial(_AppID ?? string.Empty);
                _isAuthorized = ReadLicenseFile(_DiskSerial);
                return _isAuthorized;
            }
        }

        public string AppID
        {
            get { return _AppID; }
            // _DiskSerial is one of the two inputs to key derivation, so AppID must be set before
            // BuildEncryptedLicenseLine is called; until then _DiskSerial stays empty and the keys
            // are derived from empty strings.
            set
            {
                _AppID = value;
                _DiskSerial = HDDSerial.GetSerial(_AppID ?? string.Empty);
            }
        }

        public string AuthCode
        {
            get { return _AuthCode; }
            set { _AuthCode = value; }
        }

        public string CustEmail
        {
            get { return _CustEmail; }
            set { _CustEmail = value; }
        }

        public string CustOptions
        {
            get { return _CustOptions; }
            set { _CustOptions = value; }
        }

        /// <summary>
        /// Holds the value from the last AppID assignment or IsAuthorized read; it is empty before
        /// either.
        /// </summary>
        public string HardDiskSerial
        {
            get { return _DiskSerial; }
        }

        // ===================== HELPERS (inside class) =====================

        // Encode a string to hex (ASCII/UTF8-safe for the payload we build)
        private static string StringToHex(string input)
        {
            if (input == null) input = string.Empty;
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            var c = new char[bytes.Length * 2];
            int b;
            for (int i = 0; i < bytes.Length; i++)
            {
                b = bytes[i] >> 4;
                // Branch-free nibble-to-hex: for b below 10, (b - 10) >> 31 is -1, so & -7 gives
                // -7 and the char is 48 + b ('0'..'9'); otherwise the mask is 0 and the char is 55
                // + b ('A'..'F'). For byte 0x4F, the high nibble 4 gives '4' and the low nibble 15
                // gives 'F'.
                c[i * 2] = (char)(55 + b + (((b - 10) >> 31) & -7));
                b = bytes[i] & 0xF;
                c[i * 2 + 1] = (char)(55 + b + (((b - 10) >> 31) & -7));
            }
            return new string(c);
        }

        // Decode hex -> string (UTF8). If invalid hex, returns empty string.
        private static string HexToString(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return string.Empty;
            hex = hex.Trim();
            // An odd length cannot be split into whole bytes, so it yields empty rather than a
            // partial string.
            if ((hex.Length % 2) != 0) return string.Empty; // must be pairs
            try
            {
                int byteCount = hex.Length / 2;
                var bytes = new byte[byteCount];
                for (int i = 0; i < byteCount; i++)
                {
                    // Convert.ToByte with base 16 accepts upper- and lower-case digits; a non-hex
                    // pair throws and the catch below turns the whole result into an empty string.
                    bytes[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
                }
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// AES-256 CBC + HMAC-SHA256 envelope.
        /// Output Base64 string: bytes = IV(16) + HMAC(32) + CIPHERTEXT(rest).
        /// HMAC covers IV||CIPHERTEXT. Derive two subkeys from (appId, machineId).
        /// </summary>
        public static string EncryptLicenseBlob(string appId, string machineId, string plaintext)
        {
            if (plaintext == null) plaintext = string.Empty;

            // Derive subkeys (domain-separated + KDF)
            byte[] encKey = DeriveKey(appId, machineId, "ENC", 32);
            // The purpose labels "ENC" and "MAC" give two different SHA-256 inputs, so the cipher
            // key and the HMAC key differ even though both come from the same AppID and serial.
            byte[] macKey = DeriveKey(appId, machineId, "MAC", 32);

            // Random 16-byte IV
            byte[] iv = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);

            // Encrypt
            byte[] cipher;
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                aes.Key = encKey;
                aes.IV = iv;

                using (var enc = aes.CreateEncryptor())
                {
                    var pt = System.Text.Encoding.UTF8.GetBytes(plaintext);
                    // PKCS7 always adds padding, so the ciphertext is the plaintext length rounded
                    // up to the next multiple of 16: a 20-byte payload becomes 32 bytes, giving a
                    // 16 + 32 + 32 = 80-byte blob and 108 Base64 characters.
                    cipher = enc.TransformFinalBlock(pt, 0, pt.Length);
                }
            }

            // MAC over IV||CIPHERTEXT
            byte[] mac;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(macKey))
                mac = hmac.ComputeHash(Concat(iv, cipher));

            // Final blob: IV || HMAC || CIPHERTEXT
            byte[] blob = Concat(iv, mac, cipher);
            return System.Convert.ToBase64String(blob);
        }

        /// <summary>
        /// Returns decrypted string on success; returns empty string on failure.
        /// </summary>
        public static string DecryptLicenseBlob(string appId, string machineId, string blobB64)
        {
            if (string.IsNullOrWhiteSpace(blobB64)) return string.Empty;

            byte[] blob;
            try { blob = System.Convert.FromBase64String(blobB64.Trim()); }
            catch { return string.Empty; }

            // 49 bytes is the smallest size with at least one ciphertext byte; a real CBC
            // ciphertext is a multiple of 16, so any valid blob is at least 64 bytes, and shorter
            // ones fail at the MAC or decrypt step.
            if (blob.Length < 16 + 32 + 1) return string.Empty; // too small

            byte[] encKey = DeriveKey(appId, machineId, "ENC", 32);
            byte[] macKey = DeriveKey(appId, machineId, "MAC", 32);

            // Split: IV(16) || MAC(32) || CIPHERTEXT(rest)
            var iv = new byte[16];
            Buffer.BlockCopy(blob, 0, iv, 0, 16);
            var mac = new byte[32];
            Buffer.BlockCopy(blob, 16, mac, 0, 32);
            int ctLen = blob.Length - 16 - 32;
            var cipher = new byte[ctLen];
            // Ciphertext starts at offset 48, right after the 16-byte IV and the 32-byte tag.
            Buffer.BlockCopy(blob, 48, cipher, 0, ctLen);

            // Verify MAC (constant-time)
            byte[] calc;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(macKey))
                calc = hmac.ComputeHash(Concat(iv, cipher));

            // The tag is checked before decryption, so a changed blob or a blob made with another
            // AppID or serial is rejected without the padding ever being examined.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(mac, calc))
                return string.Empty; // tamper/key mismatch

            try
            {
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                    aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    aes.Key = encKey;
                    aes.IV = iv;

                    using (var dec = aes.CreateDecryptor())
                    {
                        // A bad padding raises CryptographicException here, which the catch turns
                        // into an empty string like every other failure in this method.
                        var pt = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                        return System.Text.Encoding.UTF8.GetString(pt);
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        // Derive a key of the requested length from a SHA-256 hash
        private static byte[] DeriveKey(string appId, string machineId, string purpose, int bytes)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Domain-separated label + salt appId
                var label = $"{appId}|{machineId}|{purpose}|AiNetProfit-License-V1";
                var raw = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(label));
                // SHA-256 always yields 32 bytes, so both callers, which ask for 32, get the hash
                // unchanged; other lengths are truncated, or zero-padded past 32.
                if (raw.Length == bytes) return raw;

                var outBuf = new byte[bytes];
                System.Buffer.BlockCopy(raw, 0, outBuf, 0, System.Math.Min(raw.Length, bytes));
                return outBuf;
            }
        }

        private static byte[] Concat(params byte[][] arrays)
        {
            int total = 0;
            // Null entries count as length 0 and are skipped in the copy below, so Concat(iv,
            // null, cipher) equals Concat(iv, cipher).
            foreach (var a in arrays) total += (a?.Length ?? 0);
            var result = new byte[total];
            int pos = 0;
            foreach (var a in arrays)
            {
                if (a == null || a.Length == 0) continue;
                Buffer.BlockCopy(a, 0, result, pos, a.Length);
                pos += a.Length;
            }
            return result;
        }

        /// <summary>
        /// Decryption and the serial comparison both use the _DiskSerial field, which IsAuthorized
        /// refreshes just before calling this.
        /// </summary>
        public bool ReadLicenseFile(string sSerialNumber)
        {
            var pm = new PathManager();
            var licenseFolder = pm.GetWritableFolder("License");
            try
            {
                // Only NullReferenceException is caught below, so an exception from creating the
                // folder, such as a denied path, reaches the caller.
                Directory.CreateDirectory(licenseFolder);
                string licFile = Path.Combine(licenseFolder, "lic.lic");

                string blob = string.Empty;
                // ReadStream returns only the first line, and null for an empty file; the
                // whitespace check covers both along with a missing file.
                blob = ReadStream(licFile);

                if (string.IsNullOrWhiteSpace(blob))
                    return false;
                // AES-CBC + HMAC-SHA256 decrypt -> hex payload -> UTF8
                string hexPayload = HexToString(
                    DecryptLicenseBlob(_AppID ?? string.Empty, _DiskSerial ?? string.Empty, blob)
                );

                // Any decrypt or hex failure gives an empty string, which splits into one part and
                // fails the length test, so this returns false. Only parts[3] is kept as options,
                // so text after a further '|' is dropped.
                string[] parts = hexPayload.Split('|');
                // At least four fields are needed, and the first must equal this machine's serial;
                // a file copied from another machine already fails the MAC check, since its keys
                // differ.
                if (parts.Length > 3 && parts[0] == _DiskSerial)
                    WriteLicenseToSavedReportsDatabase();
                if (parts.Length > 3 && parts[0] == _DiskSerial)
                {
                    CustEmail = parts[1];
                    AuthCode = parts[2];
                    CustOptions = parts[3];
                    return true;
                }
            }
            catch (NullReferenceException)
            {
                return false;
            }

            return false; // default if file not found or invalid
        }



        /// <summary>
        /// StreamWriter(string) overwrites an existing file; data is written with a trailing
        /// newline, and errors are printed to the console instead of thrown.
        /// </summary>
        public void SaveStream(string file, string data)
        {
            try
            {
                using StreamWriter writer = new StreamWriter(file);
                writer.WriteLine(data);
                writer.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
            }
            finally
            {
                Console.WriteLine("Executing finally block.");
            }
        }

        public string ReadStream(string file)
        {
            string data = string.Empty;
            try
            {
                if (!System.IO.File.Exists(file))
                    return string.Empty; // 👈 prevents error

                using StreamReader reader = new StreamReader(file);
                // ReadLine returns null on an empty file, so callers may receive null rather than
                // an empty string.
                data = reader.ReadLine();
                reader.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
            }
            finally
            {
                Console.WriteLine("Executing finally block.");
            }

            return data;
        }


        public virtual string EncryptedLicense
        {
            get { return _EncryptedLicense; }
        }

        // Build exactly what we store in lic.lic:
        // Base64(IV || HMAC || CIPHERTEXT)
        public string BuildEncryptedLicenseLine(string serial, string email, string authcode, string options)
        {
            string payload = $"{serial}|{email}|{authcode}|{options}";
            // Hex encoding keeps the encrypted payload to the characters 0-9 and A-F;
            // ReadLicenseFile reverses it with HexToString after decryption.
            string hex = StringToHex(payload);
            // ENV-bound AES-256-CBC + HMAC envelope (includes IV)
            return EncryptLicenseBlob(_AppID ?? string.Empty, _DiskSerial ?? string.Empty, hex);
        }
        /// <summary>
        /// Writes the license record to SQLite at the path PathManager gives; every failure,
        /// including the open, table creation and signing, is caught and printed, so the caller
        /// never sees an error.
        /// </summary>
        public void WriteLicenseToSavedReportsDatabase()
        {
            try
            {
                var pm = new PathManager();
                string savedReportsDatabasePath = pm.GetSavedReportsDatabasePath();

                using (var conn = new SqliteConnection("Data Source=" + savedReportsDatabasePath))
                {
                    conn.Open();

                    // 🔑 Keep LicenseInfo table aligned with email + serial pair.
                    // email = CustEmail
                    // serial = ActivationToken
                    // product id = AppID
                    // seats = 1
                    // activated utc = now
                    // signature = RSA-SHA256 over combined line
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS LicenseInfo (
                        Id INTEGER PRIMARY KEY,
                        Email TEXT,
                        ProductId TEXT,
                        ActivationToken TEXT,
                        SeatsAllowed INTEGER,
                        ActivatedUtc TEXT,
                        IsDemo INTEGER DEFAULT 0,
                        Signature TEXT
                    );";
                        cmd.ExecuteNonQuery();

                        // build the exact line we want to persist
                        string lineToSign = $"{CustEmail ?? ""}|{AppID ?? ""}|{HardDiskSerial ?? ""}";

                        // 🔐 Sign with RSA private key
                        using (var rsa = System.Security.Cryptography.RSA.Create())
                        {
                            // set the private key here
                            rsa.FromXmlString("<RSA_PRIVATE_KEY_XML>");
                            // SignData hashes the UTF-8 bytes with SHA-256 and signs with PKCS#1
                            // v1.5 padding; the Base64 signature is stored as text.
                            var sigBytes = rsa.SignData(
                                System.Text.Encoding.UTF8.GetBytes(lineToSign),
                                System.Security.Cryptography.HashAlgorithmName.SHA256,
                                System.Security.Cryptography.RSASignaturePadding.Pkcs1
                            );
                            var signature = System.Convert.ToBase64String(sigBytes);

                            using (var upsert = conn.CreateCommand())
                            {
                                // The fixed Id of 1 with INSERT OR REPLACE keeps the table at a
                                // single row, replacing any earlier license record on each call.
                                upsert.CommandText = @"
                    INSERT OR REPLACE INTO LicenseInfo 
                    (Id, Email, ProductId, ActivationToken, SeatsAllowed, ActivatedUtc, IsDemo, Signature)
                    VALUES 
                    (1, @Email, @ProductId, @ActivationToken, @SeatsAllowed, @ActivatedUtc, 0, @Signature);";

                                upsert.Parameters.AddWithValue("@Email", CustEmail ?? "");
                                upsert.Parameters.AddWithValue("@ProductId", AppID ?? "");
                                upsert.Parameters.AddWithValue("@ActivationToken", HardDiskSerial ?? "");
                                upsert.Parameters.AddWithValue("@SeatsAllowed", 1);
                                // The "o" round-trip format stores an ISO 8601 UTC timestamp, so
                                // the text sorts and parses without loss.
                                upsert.Parameters.AddWithValue("@ActivatedUtc", DateTime.UtcNow.ToString("o"));
                                upsert.Parameters.AddWithValue("@Signature", signature);

                                int rows = upsert.ExecuteNonQuery();
                                if (rows > 0)
                                    Console.WriteLine("✅ LicenseInfo row + RSA signature written for " + CustEmail);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing signed LicenseInfo: " + ex.Message);
            }
        }
    }
}
