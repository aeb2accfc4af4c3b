using System;

namespace CommonServices
{
    public class UNCAccessException : Exception
    {
        public UNCAccessException(string message)
            : base(message)
        {
        }
    }
}
