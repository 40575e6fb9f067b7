/*
 * Expands a session secret of at least 32 bytes into 1 to 64 bytes of key material tied to a
 * purpose string by chaining HMAC-SHA256 blocks. It also creates random 32-byte session secrets
 * and Base64 SHA-256 digests. Intermediate buffers are zeroed whether derivation succeeds or
 * throws.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PelmeVia.Remote.Protocol
{
    public static class RemoteKeyDerivation
    {
        public static byte[] Derive(byte[] secret, string purpose, int length)
        {
            if (secret == null || secret.Length < 32) { throw new ArgumentException("Remote session secret must contain at least 256 bits.", "secret"); }
            if (length < 1 || length > 64) { throw new ArgumentOutOfRangeException("length"); }
            // The fixed prefix plus the purpose makes different purposes, such as the two channel
            // directions, yield unrelated keys from one secret.
            byte[] label = Encoding.UTF8.GetBytes("PelmeVia.Remote.v1:" + purpose);
            byte[] result = new byte[length];
            byte[] previous = new byte[0];
            int offset = 0;
            byte counter = 1;
            try
            {
                using (HMACSHA256 hmac = new HMACSHA256(secret))
                {
                    // Each round hashes the previous block, the label and a one-byte counter that
                    // starts at 1. For length 40, round one yields 32 bytes; round two feeds that
                    // block back in and contributes its first 8. The 64-byte cap means at most two
                    // rounds run.
                    while (offset < length)
                    {
                        byte[] input = new byte[previous.Length + label.Length + 1];
                        Buffer.BlockCopy(previous, 0, input, 0, previous.Length);
                        Buffer.BlockCopy(label, 0, input, previous.Length, label.Length);
                        input[input.Length - 1] = counter++;
                        byte[] block = hmac.ComputeHash(input);
                        Clear(input);
                        Clear(previous);
                        previous = block;
                        int count = Math.Min(block.Length, length - offset);
                        Buffer.BlockCopy(block, 0, result, offset, count);
                        offset += count;
                    }
                }
                return result;
            }
            catch
            {
                // The partly filled output is wiped before the exception propagates, so no caller
                // sees partial key material.
                Clear(result);
                throw;
            }
            finally
            {
                Clear(label);
                Clear(previous);
            }
        }

        public static byte[] NewSessionSecret()
        {
            byte[] result = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(result); }
            return result;
        }

        public static string Sha256Base64(byte[] value)
        {
            using (SHA256 sha = SHA256.Create()) { return Convert.ToBase64String(sha.ComputeHash(value)); }
        }

        private static void Clear(byte[] value) { if (value != null) { Array.Clear(value, 0, value.Length); } }
    }
}
