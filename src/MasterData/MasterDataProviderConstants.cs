namespace QUADATO.Harness.StdProviders.MasterData
{
    public static class MasterDataProviderConstants
    {
        /// <summary>
        /// Database version this provider writes: the last step of LowLevelUpgrade (Hpd.DatabaseVersion).
        /// </summary>
        public const int LibraryVersion = Constants.Hpd.DatabaseVersion;
    }
}
