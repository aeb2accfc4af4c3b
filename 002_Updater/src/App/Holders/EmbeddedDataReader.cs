/*
 * Loads one byte array from a manifest resource of the executing assembly, passed through
 * ResourceDecryptor.DecryptResourceOrFallback, and reads numbers or length-prefixed byte blocks
 * from it at given offsets. The condition classes read their fixed answers as Int32 values at set
 * offsets, so those offsets must match the layout of the loaded bytes. The static constructor runs
 * before any static read, so resourceBytes is filled before its first use.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace App.Holders
{
    internal sealed class EmbeddedDataReader
    {
        /// <summary>
        /// Shared by every static reader below and assigned only in the static constructor.
        /// </summary>
        internal static readonly byte[] resourceBytes;

        internal readonly int reservedOffset;

        static EmbeddedDataReader()
        {
            if (resourceBytes == null)
            {
                // The resource name is kept as Base64 of UTF-8 bytes and decoded here at run time.
                byte[] nameBytes = Convert.FromBase64String("VXBkYXRlciU=");
                string resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                resourceBytes = ResourceDecryptor.DecryptResourceOrFallback(97L, stream);
            }
        }

        public EmbeddedDataReader()
        {
        }

        /// <summary>
        /// BitConverter reads in the machine's byte order, and the offset must leave four bytes
        /// inside the array or it throws.
        /// </summary>
        internal static int ReadInt32(int offset)
        {
            return BitConverter.ToInt32(resourceBytes, offset);
        }

        internal static long ReadInt64(int offset)
        {
            return BitConverter.ToInt64(resourceBytes, offset);
        }

        internal static float ReadSingle(int offset)
        {
            return BitConverter.ToSingle(resourceBytes, offset);
        }

        internal static double ReadDouble(int offset)
        {
            return BitConverter.ToDouble(resourceBytes, offset);
        }

        /// <summary>
        /// The length prefix takes one, two or four bytes, chosen by its top bits: 0x05 gives
        /// length 5 with data at offset+1, while 0x81 0x02 gives (0x01 &lt;&lt; 8) | 0x02 = 258
        /// with data at offset+2.
        /// </summary>
        internal static void CopyBlock(Array destination, int offset)
        {
            int length = 0;
            if ((resourceBytes[offset] & 0x80) == 0)
            {
                length = resourceBytes[offset];
                offset++;
            }
            else if ((resourceBytes[offset] & 0x40) == 0)
            {
                length = (resourceBytes[offset] & 0x7F) << 8;
                length |= resourceBytes[offset + 1];
                offset += 2;
            }
            else
            {
                length = (resourceBytes[offset] & 0x3F) << 24;
                length |= resourceBytes[offset + 1] << 16;
                length |= resourceBytes[offset + 2] << 8;
                length |= resourceBytes[offset + 3];
                offset += 4;
            }
            // A zero length returns without touching destination.
            if (length < 1)
            {
                return;
            }
            // BlockCopy counts bytes, not elements, and always writes from index 0, so destination
            // must be a primitive array holding at least length bytes.
            Buffer.BlockCopy(resourceBytes, offset, destination, 0, length);
        }
    }
}
