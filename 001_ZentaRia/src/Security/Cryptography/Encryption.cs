/*
 * Encrypts and decrypts bytes, strings and files with Rijndael, either from a given key and IV or
 * from a password. Password overloads derive a 32-byte key and then a 16-byte IV with
 * PasswordDeriveBytes over one shared salt, so a matching Decrypt given the same password derives
 * the same key and IV. String overloads carry UTF-16 text as Base64, and file overloads stream in
 * 4096-byte blocks. GeneratePwd builds random alphanumeric passwords.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZentaRia.Security.Cryptography
{
    public static class Encryption
    {
        #region Methods

        public static byte[] Decrypt(byte[] cipherData, byte[] Key, byte[] IV)
        {
			// The decryptor writes plaintext into the memory stream. Close flushes the last block
			// and removes its padding, so ToArray has to come after it.
			MemoryStream ms = new MemoryStream();
			Rijndael alg = Rijndael.Create();

            // Rijndael accepts a 16, 24 or 32 byte key and, at its default block size, a 16 byte
            // IV; other lengths make the setters throw.
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateDecryptor(), CryptoStreamMode.Write);

            cs.Write(cipherData, 0, cipherData.Length);

            cs.Close();

            Byte[] decryptedData = ms.ToArray();

            return decryptedData;
        }

        public static string Decrypt(string cipherText, string Password)
        {
            // Reverses Encrypt(string, string): Base64 to bytes, the same key derivation, then
            // UTF-16 decoding.
            Byte[] cipherBytes = Convert.FromBase64String(cipherText);
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new Byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });
            // Key first, then IV: the two GetBytes calls must stay in this order to match what the
            // encrypting side derived.
            Byte[] decryptedData = Decrypt(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            return System.Text.Encoding.Unicode.GetString(decryptedData);
        }

        public static byte[] Decrypt(byte[] cipherData, string Password)
        {
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new Byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });
            return Decrypt(cipherData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        public static void Decrypt(string fileIn, string fileOut, string Password)
        {
			FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read);
			FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write);
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new Byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

			Rijndael alg = Rijndael.Create();
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);
            CryptoStream cs = new CryptoStream(fsOut, alg.CreateDecryptor(), CryptoStreamMode.Write);

			// Read returns 0 only at the end of the input. The final zero-length Write changes
			// nothing, and the loop then stops.
			int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
			
            int bytesRead;
            try
            {
                do
                {
                    bytesRead = fsIn.Read(buffer, 0, bufferLen);
                    cs.Write(buffer, 0, bytesRead);
                }
                while (bytesRead != 0);

                cs.Close();
            }
            finally
            {
                // A wrong password makes cs.Close throw before it closes the output file.
                fsIn.Close();
                fsOut.Close();
            }
        }

        public static byte[] Encrypt(byte[] clearData, byte[] Key, byte[] IV)
        {
			MemoryStream ms = new MemoryStream();
			Rijndael alg = Rijndael.Create();
            
            alg.Key = Key;
            alg.IV = IV;
            CryptoStream cs = new CryptoStream(ms, alg.CreateEncryptor(), CryptoStreamMode.Write);
            
            cs.Write(clearData, 0, clearData.Length);
            
            // Close pads and writes the final block; ToArray before it would miss that block.
            cs.Close();
            
            Byte[] encryptedData = ms.ToArray();
            
            return encryptedData;
        }

        public static string Encrypt(string clearText, string Password)
        {
            // The text is encrypted as UTF-16 bytes, which the string Decrypt decodes the same
            // way.
            Encoding unicode = Encoding.Unicode;

            Byte[] clearBytes = unicode.GetBytes(clearText);
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new Byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

            Byte[] encryptedData = Encrypt(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16));

            return Convert.ToBase64String(encryptedData);
        }

        public static byte[] Encrypt(byte[] clearData, string Password)
        {
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new Byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });
            return Encrypt(clearData, pdb.GetBytes(32), pdb.GetBytes(16));
        }

        public static void Encrypt(string fileIn, string fileOut, string Password)
        {
			FileStream fsIn = new FileStream(fileIn, FileMode.Open, FileAccess.Read);
			FileStream fsOut = new FileStream(fileOut, FileMode.Create, FileAccess.Write);
			PasswordDeriveBytes pdb = new PasswordDeriveBytes(Password, new Byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c });

			Rijndael alg = Rijndael.Create();
            
            alg.Key = pdb.GetBytes(32);
            alg.IV = pdb.GetBytes(16);

            CryptoStream cs = new CryptoStream(fsOut, alg.CreateEncryptor(), CryptoStreamMode.Write);

			int bufferLen = 4096;
            byte[] buffer = new byte[bufferLen];
			
            int bytesRead;
            try
            {
                do
                {
                    bytesRead = fsIn.Read(buffer, 0, bufferLen);
                    cs.Write(buffer, 0, bytesRead);
                }
                while (bytesRead != 0);

                // Close pads and writes the last block to the output file; without it the file
                // would lack its final block.
                cs.Close();
            }
            finally
            {
                // The files are closed on an error too.
                fsIn.Close();
                fsOut.Close();
            }
        }

        public static string GeneratePwd()
        {
            // Eight characters by default.
            return GeneratePwd(8);
        }

        public static string GeneratePwd(int length)
        {
            string retVal = "";
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                byte[] randomByte = new byte[1];

                // A byte is kept only if it is an ASCII letter or digit, which is 62 of the 256
                // values, so about three bytes in four are drawn again. Each kept character has
                // one matching byte value. A length of zero or less returns an empty string.
                while (retVal.Length < length)
                {
                    rng.GetBytes(randomByte);
                    Char c = (Char)randomByte[0];
                    // Characters repeat only once all 62 have been used.
                    if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                        if (retVal.IndexOf(c) == -1 || retVal.Length >= 62) retVal += c;
                }
            }

            return retVal;
        }

        #endregion Methods
    }
}
