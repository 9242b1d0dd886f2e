/*
 * Encrypts and decrypts strings with TripleDES, turning UTF-16 text into Base64 ciphertext and
 * back. The string-key overloads only derive key and IV and hand off to the byte-array overloads,
 * which do the cipher work. The key comes from Settings.GetFirstValue or from the caller, and the
 * IV always comes from Settings.GetSecondValue, so both sides need the same key text and IV
 * setting for DecryptData to recover what EncryptData produced.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dal.Encryption
{
    public class Encryption
    {
        public Encryption()
        {
        }

        public static string EncryptData(string data)
        {
            var objASCIIEnc = new System.Text.ASCIIEncoding();

            var strValor = Settings.GetFirstValue();
            if (strValor == null) { throw new ArgumentException("Falta el valor 'des_key' en el archivo de configuración"); }

            // The key is forced to exactly 16 ASCII characters, a 128-bit TripleDES key: shorter
            // values are padded with 'G' and longer ones cut, so "secret" becomes
            // "secretGGGGGGGGGG" and two values sharing their first 16 characters give the same
            // key.
            strValor = strValor.PadRight(16, 'G');
            strValor = strValor.Substring(0, 16);

            byte[] skey = objASCIIEnc.GetBytes(strValor);
            // The IV is the UTF-16 bytes of the setting, two bytes per character, so a
            // four-character value gives the 8 bytes TripleDES uses as its block size.
            byte[] sIV = Encoding.Unicode.GetBytes(Settings.GetSecondValue());

            return EncryptData(skey, sIV, data);
        }

        /// <summary>
        /// Key comes first, then data; the string-key DecryptData keeps that order, while the
        /// byte-array DecryptData takes data first.
        /// </summary>
        public static string EncryptData(string skey, string data)
        {
            var objASCIIEnc = new System.Text.ASCIIEncoding();

            if (skey == null) { throw new ArgumentException("Falta el valor 'skey' en el parámetro"); }

            skey = skey.PadRight(16, 'G');
            skey = skey.Substring(0, 16);

            byte[] bKey = objASCIIEnc.GetBytes(skey);
            byte[] bIV = Encoding.Unicode.GetBytes(Settings.GetSecondValue());

            return EncryptData(bKey, bIV, data);
        }

        public static string EncryptData(byte[] desKey, byte[] desIV, string data)
        {
            MemoryStream objMemoryStream = new MemoryStream();
            // Plaintext is encoded as UTF-16, so DecryptData must decode with the same encoding.
            byte[] bData = new UnicodeEncoding().GetBytes(data);

            TripleDESCryptoServiceProvider objCryptoService = new TripleDESCryptoServiceProvider();

            CryptoStream CryptoStream = new CryptoStream(objMemoryStream, objCryptoService.CreateEncryptor(desKey, desIV), CryptoStreamMode.Write);

            CryptoStream.Write(bData, 0, bData.Length);
            // Closing the CryptoStream flushes the final padded block into the memory stream;
            // reading before this would lose the tail. ToArray still works on a closed
            // MemoryStream.
            CryptoStream.Close();
            objMemoryStream.Close();

            return Convert.ToBase64String(objMemoryStream.ToArray());
        }

        public static string DecryptData(string data)
        {
            var objASCIIEnc = new System.Text.ASCIIEncoding();
            
            var strValor = Settings.GetFirstValue();
            if (strValor == null) { throw new ArgumentException("Falta el valor 'des_key' en el archivo de configuración"); }

            strValor = strValor.PadRight(16, 'G');
            strValor = strValor.Substring(0, 16);

            byte[] skey = objASCIIEnc.GetBytes(strValor);
            byte[] sIV = Encoding.Unicode.GetBytes(Settings.GetSecondValue());

            return DecryptData(data, skey, sIV);
        }

        public static string DecryptData(string skey, string data)
        {
            var objASCIIEnc = new System.Text.ASCIIEncoding();

            if (skey == null) { throw new ArgumentException("Falta el valor 'des_key' en el archivo de configuración"); }

            skey = skey.PadRight(16, 'G');
            skey = skey.Substring(0, 16);

            byte[] bKey = objASCIIEnc.GetBytes(skey);
            byte[] bIV = Encoding.Unicode.GetBytes(Settings.GetSecondValue());

            return DecryptData(data, bKey, bIV);
        }

        // Decrypts some data using the specified key and initialization vector
        public static string DecryptData(string data, byte[] desKey, byte[] desIV)
        {
            MemoryStream objMemoryStream = new MemoryStream();
            // Input that is not valid Base64 throws FormatException here, before any decryption.
            byte[] bData = Convert.FromBase64String(data);

            TripleDESCryptoServiceProvider objCryptoService = new TripleDESCryptoServiceProvider();

            CryptoStream CryptoStream = new CryptoStream(objMemoryStream, objCryptoService.CreateDecryptor(desKey, desIV), CryptoStreamMode.Write);

            CryptoStream.Write(bData, 0, bData.Length);
            CryptoStream.Close();
            objMemoryStream.Close();

            return new UnicodeEncoding().GetString(objMemoryStream.ToArray());
        }
    }
}
