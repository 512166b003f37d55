/*
 * Supplies random numbers from one static cryptographic generator shared by all instances. The
 * integer methods fill four random bytes and reinterpret them, and NextSingle scales an unsigned
 * draw into the range 0 to 1.
 */
using System;
using System.Web;
using System.Security.Cryptography;

namespace DiffieHellman
{
    internal class StrongNumberProvider
    {
        private static RNGCryptoServiceProvider csp = new RNGCryptoServiceProvider();

        public UInt32 NextUInt32()
        {
            byte[] buffer = new byte[4];
            csp.GetBytes(buffer);

            return BitConverter.ToUInt32(buffer, 0);
        }

        public int NextInt()
        {
            byte[] buffer = new byte[4];
            csp.GetBytes(buffer);

            return BitConverter.ToInt32(buffer, 0);
        }

        public float NextSingle()
        {
            float nint = NextUInt32();
            float nmax = UInt32.MaxValue;

            // Both ends are reachable: a draw of UInt32.MaxValue gives exactly 1.
            return (nint / nmax);
        }
    }
}
