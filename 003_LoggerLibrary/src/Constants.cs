namespace LoggerLibrary
{
    /// <summary>
    /// Names the logger shares with the entries it writes and the applications it serves.
    /// </summary>
    public static class Constants
    {
        // Keys of an entry's parameters.
        public const string Entry = "Entry";
        public const string Details = "Details";

        // Entry text of the note FlushToDisk adds when it trims the log.
        public const string LogTrimTo = "Log trimmed";

        // Application whose "UE Error" entries are dropped before upload.
        public const string XmppService = "XmppService";
    }
}
