using System.IO;

namespace App.Holders
{
    /// <summary>
    /// Decodes nothing. The encrypted resources the readers load are not in this repository, so
    /// every call returns the fallback: a zero-filled buffer that covers every offset the readers
    /// use (numbers up to offset 136, strings at 200 and 219). Every value read through it is 0,
    /// false or empty.
    /// </summary>
    internal static class ResourceDecryptor
    {
        private const int FallbackLength = 256;

        internal static byte[] DecryptResourceOrFallback(long key, Stream resource)
        {
            return new byte[FallbackLength];
        }
    }
}
