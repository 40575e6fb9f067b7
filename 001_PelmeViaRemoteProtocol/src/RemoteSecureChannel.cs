/*
 * Carries RemoteMessage objects over a stream as length-prefixed AES-GCM frames, using one key per
 * direction derived from a shared session secret and the peer's role. Send serializes a message as
 * JSON, or as a binary container once enabled, and encrypts it under a fresh random nonce with the
 * sequence number as associated data. Receive reads one frame, requires the next sequence number,
 * decrypts, and parses either format. Separate locks let one sender and one receiver run at once,
 * and buffers holding clear text or frame parts are zeroed after use.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace PelmeVia.Remote.Protocol
{
    public sealed class RemoteSecureChannel : IDisposable
    {
        private readonly Stream stream;
        private readonly byte[] sendKey;
        private readonly byte[] receiveKey;
        private readonly object sendSync = new object();
        private readonly object receiveSync = new object();
        /// <summary>
        /// This is the last sequence sent or accepted. Both start at 0, so the first frame in each
        /// direction carries 1, and each is touched only under its own lock.
        /// </summary>
        private long sendSequence;
        private long receiveSequence;
        /// <summary>
        /// This flag only changes how Send encodes messages, because Receive detects the binary
        /// container by its marker. It is volatile because SerializeMessage reads it outside
        /// sendSync.
        /// </summary>
        private volatile bool binaryPayloads;
        private bool disposed;

        public RemoteSecureChannel(Stream stream, byte[] sessionSecret, string role)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            this.stream = stream;
            bool isAdmin = string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase);
            if (!isAdmin && !string.Equals(role, "endpoint", StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException("Unknown peer role.", "role"); }
            // The purpose labels swap with the role, so the admin's send key equals the endpoint's
            // receive key. Both peers need the same secret and opposite roles.
            this.sendKey = RemoteKeyDerivation.Derive(sessionSecret, isAdmin ? "admin-to-endpoint" : "endpoint-to-admin", 32);
            this.receiveKey = RemoteKeyDerivation.Derive(sessionSecret, isAdmin ? "endpoint-to-admin" : "admin-to-endpoint", 32);
        }

        public void Send(RemoteMessage message)
        {
            byte[] clearText = SerializeMessage(message);
            // This is checked on clear text before locking. GCM adds a 16-byte tag and the frame
            // adds 20 header bytes, so an accepted message stays within the receiver's limit of
            // this cap plus 64.
            if (clearText.Length > RemoteProtocolInfo.MaximumEncryptedFrameBytes) { throw new InvalidDataException("Remote message is too large."); }
            lock (this.sendSync)
            {
                ThrowIfDisposed();
                long sequence = ++this.sendSequence;
                byte[] nonce = RandomBytes(12);
                byte[] sequenceBytes = SequenceBytes(sequence);
                byte[] cipherText = null;
                try
                {
                    // The big-endian sequence bytes are authenticated as associated data, so an
                    // altered sequence field makes decryption fail on the other side.
                    cipherText = Transform(true, clearText, this.sendKey, nonce, sequenceBytes);
                    // The prefix counts the sequence (8 bytes), the nonce (12) and the ciphertext
                    // with its tag. A 1000-byte message gives 8 + 12 + 1016 = 1036.
                    int length = checked(8 + nonce.Length + cipherText.Length);
                    WriteInt32(this.stream, length);
                    this.stream.Write(sequenceBytes, 0, sequenceBytes.Length);
                    this.stream.Write(nonce, 0, nonce.Length);
                    this.stream.Write(cipherText, 0, cipherText.Length);
                    this.stream.Flush();
                }
                finally
                {
                    Clear(clearText);
                    Clear(nonce);
                    Clear(sequenceBytes);
                    Clear(cipherText);
                }
            }
        }

        public RemoteMessage Receive()
        {
            lock (this.receiveSync)
            {
                ThrowIfDisposed();
                int length = ReadInt32(this.stream);
                // The smallest valid frame is 36 bytes: sequence, nonce and a 16-byte tag over
                // empty clear text. Negative or oversized prefixes are rejected before any
                // allocation.
                if (length < 8 + 12 + 16 || length > RemoteProtocolInfo.MaximumEncryptedFrameBytes + 64) { throw new InvalidDataException("Remote encrypted frame size is invalid."); }
                byte[] frame = ReadExact(this.stream, length);
                byte[] sequenceBytes = new byte[8];
                byte[] nonce = new byte[12];
                Buffer.BlockCopy(frame, 0, sequenceBytes, 0, 8);
                Buffer.BlockCopy(frame, 8, nonce, 0, 12);
                long sequence = FromSequenceBytes(sequenceBytes);
                // This rejects replayed, skipped or reordered frames, and the decryption below
                // confirms the same bytes as associated data.
                if (sequence != this.receiveSequence + 1) { throw new InvalidDataException("Remote frame sequence is invalid."); }
                byte[] cipherText = new byte[length - 20];
                Buffer.BlockCopy(frame, 20, cipherText, 0, cipherText.Length);
                byte[] clearText = null;
                try
                {
                    clearText = Transform(false, cipherText, this.receiveKey, nonce, sequenceBytes);
                    RemoteMessage message = DeserializeMessage(clearText);
                    // The expected sequence advances only after both decryption and parsing
                    // succeed, so a failing frame leaves the counter unchanged.
                    this.receiveSequence = sequence;
                    return message;
                }
                catch (Org.BouncyCastle.Crypto.InvalidCipherTextException exception)
                {
                    // A tag mismatch, from a wrong key or changed bytes, is reported as an
                    // authorization failure.
                    throw new UnauthorizedAccessException("Remote frame authentication failed.", exception);
                }
                finally
                {
                    Clear(frame);
                    Clear(sequenceBytes);
                    Clear(nonce);
                    Clear(cipherText);
                    Clear(clearText);
                }
            }
        }

        public void Dispose()
        {
            // Setting the flag first makes any Send or Receive that has not yet reached
            // ThrowIfDisposed throw ObjectDisposedException. Errors while closing the stream are
            // ignored.
            this.disposed = true;
            try { this.stream.Dispose(); } catch { }
            // Each key is cleared under its lock, so a Send or Receive already past its disposed
            // check finishes with the whole key; closing the stream first ends one blocked on I/O.
            lock (this.sendSync) { Clear(this.sendKey); }
            lock (this.receiveSync) { Clear(this.receiveKey); }
        }

        private void ThrowIfDisposed()
        {
            if (this.disposed) { throw new ObjectDisposedException("RemoteSecureChannel"); }
        }

        public void EnableBinaryPayloads()
        {
            this.binaryPayloads = true;
        }

        private byte[] SerializeMessage(RemoteMessage message)
        {
            byte[] rawData = message == null ? null : message.Data;
            // A message with no raw data, and every message while binary mode is off, is sent as
            // plain JSON.
            if (!this.binaryPayloads || rawData == null || rawData.Length == 0) { return RemoteMessageJson.Serialize(message); }
            // The metadata copy leaves out Data, so the raw bytes are appended once after the
            // header instead of being encoded inside the JSON.
            RemoteMessage metadata = new RemoteMessage { Type = message.Type, RequestId = message.RequestId, Values = message.Values, Items = message.Items, Error = message.Error };
            byte[] header = RemoteMessageJson.Serialize(metadata);
            byte[] output = new byte[checked(8 + header.Length + rawData.Length)];
            // Layout: 'L', 'S', 'B', format byte 2, a big-endian 4-byte header length, the JSON
            // header, then the raw bytes. A 50-byte header with 1000 raw bytes makes 1058 bytes.
            output[0] = (byte)'L'; output[1] = (byte)'S'; output[2] = (byte)'B'; output[3] = 2;
            WriteInt32(output, 4, header.Length);
            Buffer.BlockCopy(header, 0, output, 8, header.Length);
            Buffer.BlockCopy(rawData, 0, output, 8 + header.Length, rawData.Length);
            Clear(header);
            return output;
        }

        private RemoteMessage DeserializeMessage(byte[] clear)
        {
            // Input shorter than 8 bytes or without the marker is parsed as plain JSON, so a
            // receiver accepts both formats.
            if (clear.Length < 8 || clear[0] != (byte)'L' || clear[1] != (byte)'S' || clear[2] != (byte)'B' || clear[3] != 2) { return RemoteMessageJson.Deserialize(clear); }
            int headerLength = ReadInt32(clear, 4);
            // ReadInt32 gives a negative value when the first byte is 128 or more. The lower bound
            // of 2 rejects that, and the upper bound rejects lengths running past the buffer.
            if (headerLength < 2 || headerLength > clear.Length - 8) { throw new InvalidDataException("Remote binary message metadata is invalid."); }
            byte[] header = new byte[headerLength];
            Buffer.BlockCopy(clear, 8, header, 0, headerLength);
            RemoteMessage message;
            try { message = RemoteMessageJson.Deserialize(header); } finally { Clear(header); }
            int rawLength = clear.Length - 8 - headerLength;
            // If no bytes follow the header, Data stays as the JSON header left it.
            if (rawLength > 0)
            {
                message.Data = new byte[rawLength];
                Buffer.BlockCopy(clear, 8 + headerLength, message.Data, 0, rawLength);
            }
            return message;
        }

        private static byte[] Transform(bool encrypt, byte[] input, byte[] key, byte[] nonce, byte[] aad)
        {
            GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
            // This uses a 128-bit tag with the 12-byte nonce; when decrypting, DoFinal throws
            // InvalidCipherTextException if the tag does not match.
            cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce, aad));
            byte[] output = new byte[cipher.GetOutputSize(input.Length)];
            int written = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            written += cipher.DoFinal(output, written);
            // GetOutputSize can exceed the bytes actually produced. In that case the result is
            // copied into an exact-size array and the larger buffer is wiped.
            if (written == output.Length) { return output; }
            byte[] trimmed = new byte[written];
            Buffer.BlockCopy(output, 0, trimmed, 0, written);
            Clear(output);
            return trimmed;
        }

        private static byte[] RandomBytes(int count)
        {
            byte[] result = new byte[count];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) { random.GetBytes(result); }
            return result;
        }

        private static byte[] SequenceBytes(long value)
        {
            byte[] result = BitConverter.GetBytes(value);
            // Sequence numbers and length prefixes are big-endian on the wire whatever the host
            // byte order.
            if (BitConverter.IsLittleEndian) { Array.Reverse(result); }
            return result;
        }

        private static long FromSequenceBytes(byte[] bytes)
        {
            byte[] copy = (byte[])bytes.Clone();
            if (BitConverter.IsLittleEndian) { Array.Reverse(copy); }
            try { return BitConverter.ToInt64(copy, 0); } finally { Clear(copy); }
        }

        private static void WriteInt32(Stream target, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
            target.Write(bytes, 0, bytes.Length);
        }

        private static void WriteInt32(byte[] target, int offset, int value)
        {
            target[offset] = (byte)(value >> 24); target[offset + 1] = (byte)(value >> 16); target[offset + 2] = (byte)(value >> 8); target[offset + 3] = (byte)value;
        }

        private static int ReadInt32(byte[] source, int offset)
        {
            return (source[offset] << 24) | (source[offset + 1] << 16) | (source[offset + 2] << 8) | source[offset + 3];
        }

        private static int ReadInt32(Stream source)
        {
            byte[] bytes = ReadExact(source, 4);
            if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
            return BitConverter.ToInt32(bytes, 0);
        }

        private static byte[] ReadExact(Stream source, int length)
        {
            byte[] result = new byte[length];
            int offset = 0;
            while (offset < result.Length)
            {
                int read = source.Read(result, offset, result.Length - offset);
                // A read of 0 means the peer closed mid-frame. It is raised as
                // EndOfStreamException instead of returning a short buffer.
                if (read <= 0) { throw new EndOfStreamException("Remote peer closed the connection."); }
                offset += read;
            }
            return result;
        }

        private static void Clear(byte[] value) { if (value != null) { Array.Clear(value, 0, value.Length); } }
    }
}
