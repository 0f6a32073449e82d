namespace WebSurge.Licensing
{
    /// <summary>
    /// Registration state. No key is verified here: the licence server is not available,
    /// so the application always runs as the free version.
    /// </summary>
    public static class UnlockKey
    {
        public static bool IsUnlocked => IsAppRegistered();

        public static bool IsAppRegistered() => false;

        public static string LicenseName => null;
    }
}
