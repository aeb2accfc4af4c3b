namespace CommonServices
{
    /// <summary>
    /// Network limits shared by the transfer code.
    /// </summary>
    public static class Settings
    {
        public const int MaxHTTPClientConnections = 4;
        public const int MaxNetworkTransactionSizeInKB = 64;
        public const int MaxChunkSize = MaxNetworkTransactionSizeInKB * 1024;
    }
}
