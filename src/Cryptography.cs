/*
 * Generates a random 256-bit AES key and IV per instance, encrypts file bytes with them, wraps the
 * key with the RSA public key of a configured certificate, and computes SHA-256 and MD5 digests as
 * Base64 text. SzyfrujAes and SzyfrujKluczAes must run on the same instance so that the wrapped
 * key matches the encrypted data.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using BeltaVo.Properties;
using System.Windows;

namespace BeltaVo
{
    class Cryptography
    {
        /* properties & fields*/
        RijndaelManaged aes;
        public string IV { get; set; }

        /* constructor */
        public Cryptography()
        {
            aes = new RijndaelManaged();

            aes.KeySize = 256;
            aes.GenerateIV();
            aes.GenerateKey();

            // The default 128-bit block size gives a 16-byte IV, so IV holds 24 Base64 characters.
            IV = Convert.ToBase64String(aes.IV);
        }

        /* methods */
        public string UtworzSkrotSHA256(string fileName)
        {
            SHA256 sha256 = SHA256.Create();

            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                stream.Position = 0;

                byte[] hashValue = sha256.ComputeHash(stream);
                // A 32-byte SHA-256 digest becomes 44 Base64 characters; the 16-byte MD5 digest
                // below becomes 24.
                return Convert.ToBase64String(hashValue);
            }
        }
        public string HaszujMD5(byte[] byteArray)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hashValue = md5.ComputeHash(byteArray);
                return Convert.ToBase64String(hashValue);
            }
        }
        public byte[] SzyfrujAes(byte[] file)
        {
            try
            {
                // A fresh Rijndael object takes the instance key and IV, so every call on one
                // instance encrypts with the same pair.
                using (RijndaelManaged customAes = new RijndaelManaged())
                {
                    customAes.Key = aes.Key;
                    customAes.IV = aes.IV;

                    using (var ms = new MemoryStream())
                    {
                        using (ICryptoTransform encryptor = customAes.CreateEncryptor())
                        {
                            using (CryptoStream cryptoStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(file, 0, file.Length);
                                // FlushFinalBlock writes the PKCS7 padding before the buffer is
                                // read, so the output is the input rounded up to the next 16-byte
                                // multiple: 100 bytes give 112, and 32 give 48.
                                cryptoStream.FlushFinalBlock();
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch (CryptographicException e)
            {
                throw new CryptographicException(e.Message, e);
            }
        }
        public string SzyfrujKluczAes()
        {
            X509Certificate2 kluczPubliczny = new X509Certificate2(Settings.Default.PublicKey);

            try
            {
                byte[] zaszyfrowanyKlucz;
                using (RSACryptoServiceProvider customRSA = (RSACryptoServiceProvider)kluczPubliczny.PublicKey.Key)
                {
                    // false selects PKCS#1 v1.5 padding; the result is as long as the RSA modulus,
                    // for example 256 bytes for a 2048-bit key.
                    zaszyfrowanyKlucz = customRSA.Encrypt(aes.Key, false);
                }
                return Convert.ToBase64String(zaszyfrowanyKlucz);
            }
            catch (CryptographicException e)
            {
                // On failure the message is shown and null is returned instead of an exception.
                System.Windows.Forms.MessageBox.Show(e.Message);
                return null;
            }
        }
    }
}
