/*
 * Loads a separate manifest resource through the same decrypt call as EmbeddedDataReader and reads
 * UTF-16 strings from it at given offsets, each preceded by the same one-, two- or four-byte
 * length prefix.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace App.Holders
{
    internal sealed class EmbeddedStringReader
    {
        internal static readonly byte[] resourceBytes;

        static EmbeddedStringReader()
        {
            if (resourceBytes == null)
            {
                // This resource name differs from the one EmbeddedDataReader loads, so strings and
                // numbers come from separate arrays.
                byte[] nameBytes = Convert.FromBase64String("VXBkYXRlciQ=");
                string resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                resourceBytes = ResourceDecryptor.DecryptResourceOrFallback(97L, stream);
            }
        }

        public EmbeddedStringReader()
        {
        }

        /// <summary>
        /// The decoded length counts bytes, not characters: a prefix of 10 yields five UTF-16
        /// characters.
        /// </summary>
        internal static string ReadString(int offset)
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
            // A zero length gives the empty string without decoding.
            if (length < 1)
            {
                return string.Empty;
            }
            string text = Encoding.Unicode.GetString(resourceBytes, offset, length);
            // Interning makes equal strings share one pooled instance.
            return string.Intern(text);
        }
    }
}
