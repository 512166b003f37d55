using System;

namespace System.IO.BACnet
{
    /// <summary>
    /// Encrypts and decrypts the packets exchanged with the field-bus driver service (clsAES with the driver key).
    /// The key of the last EncryptPacket is the key that DecryptPacket reads the answer with.
    /// </summary>
    public static class BACnetEncryption
    {
        /// <summary>
        /// Shared by all callers, so DecryptPacket uses the key of the latest EncryptPacket from
        /// any thread.
        /// </summary>
        private static string key;

        /// <summary>dst (from dstOffset on) becomes src[offset..offset+length) encrypted with the key.</summary>
        public static void EncryptPacket(ref byte[] dst, byte[] src, int offset, int length, string keyId, int dstOffset = 0)
        {
            key = keyId;
            clsAES aes = new clsAES();
            aes.makePassword(keyId);
            // The plain text is the Base64 form of the slice; DecryptPacket reverses this with
            // FromBase64String.
            byte[] cipher = aes.encrypt(Convert.ToBase64String(src, offset, length));
            // dst keeps its bytes before dstOffset and ends exactly at the end of the cipher.
            Array.Resize(ref dst, dstOffset + cipher.Length);
            Array.Copy(cipher, 0, dst, dstOffset, cipher.Length);
        }

        /// <summary>dst becomes src (from offset on) decrypted; false when it does not decrypt with the key.</summary>
        public static bool DecryptPacket(ref byte[] dst, byte[] src, int offset = 0)
        {
            try
            {
                clsAES aes = new clsAES();
                // Also false when no key is set up.
                if (src == null || src.Length <= offset || !aes.makePassword(key))
                    return false;
                byte[] cipher = new byte[src.Length - offset];
                Array.Copy(src, offset, cipher, 0, cipher.Length);
                string text = aes.decrypt(cipher);
                // An empty result counts as a failure to decrypt.
                if (text.Length == 0)
                    return false;
                dst = Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
