/*
 * Encrypts and decrypts UTF-8 strings with AES in CBC mode, using a key derived from a passphrase.
 * makePassword must succeed first; until then both methods return their own fallback values
 * instead of using the key. encrypt produces a self-describing blob: the first byte is the IV
 * length, followed by the IV and then the ciphertext. decrypt reads exactly that layout back.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;


[Serializable]
public class clsAES
{
    public string password = null;
    private byte[] key;

    public clsAES()
    {
    }

    /// <summary>
    /// Returned by encrypt when anything inside it throws; a new array is built on every read.
    /// </summary>
    public static byte[] EncryptErrorString { get { return Encoding.UTF8.GetBytes("Encryption_Error"); } }

    public Boolean makePassword(string passPhrase)
    {
        if (string.IsNullOrEmpty(passPhrase)) { return false; }
        try
        {
            this.password = clsSHA256.hashFormat(passPhrase, 0);
            // Each pair of hex characters in the hashed password becomes one byte, so a
            // 64-character string gives a 32-byte key. An odd length or a non-hex character
            // throws, and the method returns false. A key that is not a valid AES size throws
            // later in encrypt or decrypt, where it is caught.
            this.key = Enumerable.Range(0, password.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(password.Substring(x, 2), 16)).ToArray();
            return true;
        }
        catch { }
        return false;
    }

    public string decrypt(Byte[] cBytes)
    {
        try
        {
            string plainText = string.Empty;
            if (string.IsNullOrEmpty(this.password)) { return plainText; }

            // The first byte gives the IV length: for a 16-byte IV and a 49-byte input, bytes 1 to
            // 16 are the IV and the remaining 32 bytes are ciphertext.
            Byte[] iv = new Byte[cBytes[0]];
            for (int i = 0; i < cBytes[0]; i++) { iv[i] = cBytes[i + 1]; }

            Byte[] cipherText = new Byte[cBytes.Length - cBytes[0] - 1];
            Array.Copy(cBytes, cBytes[0] + 1, cipherText, 0, cipherText.Length);
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = this.key;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.IV = iv;
                using (MemoryStream decryptionStream = new MemoryStream())
                {
                    using (CryptoStream decrypt = new CryptoStream(decryptionStream, aesAlg.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        decrypt.Write(cipherText, 0, cipherText.Length);
                        // Closing flushes the final block and strips the PKCS7 padding before the
                        // stream is read. A wrong key or corrupted input can throw here, which
                        // yields an empty string.
                        decrypt.Close();
                    }
                    cipherText = decryptionStream.ToArray();
                    plainText = Encoding.UTF8.GetString(cipherText);
                }
            }
            return plainText;
        }
        catch (Exception) { }
        return string.Empty;
    }

    public Byte[] encrypt(string cString)
    {
        try
        {
            // Without a password this returns a fixed marker rather than ciphertext, and the
            // marker differs from EncryptErrorString.
            if (string.IsNullOrEmpty(this.password)) { return new byte[] { (byte)'e', (byte)'r', (byte)'r', (byte)'o', (byte)'r' }; }
            Byte[] cipherText = new Byte[0];
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = this.key;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.GenerateIV();
                cipherText = Encoding.UTF8.GetBytes(cString);
                using (MemoryStream encryptionStream = new MemoryStream())
                {
                    using (CryptoStream encrypt = new CryptoStream(encryptionStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        encrypt.Write(cipherText, 0, cipherText.Length);
                        encrypt.Close();
                    }
                    // The plaintext buffer is reused: it is resized to 1 + IV length + ciphertext
                    // length and then fully overwritten. For example, 5 plaintext bytes pad to one
                    // 16-byte block, giving 1 + 16 + 16 = 33 bytes.
                    Array.Resize(ref cipherText, encryptionStream.ToArray().Length + aesAlg.IV.Length + 1);
                    cipherText[0] = Convert.ToByte(aesAlg.IV.Length);
                    Array.Copy(aesAlg.IV, 0, cipherText, 1, aesAlg.IV.Length);
                    Array.Copy(encryptionStream.ToArray(), 0, cipherText, 1 + aesAlg.IV.Length, encryptionStream.ToArray().Length);
                }
            }
            return cipherText;
        }
        catch { }
        return EncryptErrorString;
    }	
}
