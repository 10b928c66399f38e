// Stand-in for the host's connection keys, seen from files whose usings name no Core.Constants (SqlSettings).
namespace QUADATO.Harness
{
    public static class AdditionalInfoKeys
    {
        public const string CloudUrl = Core.Constants.AdditionalInfoKeys.CloudUrl;
        public const string DbName = Core.Constants.AdditionalInfoKeys.DbName;
        public const string NoGui = Core.Constants.AdditionalInfoKeys.NoGui;
        public const string NoSave = Core.Constants.AdditionalInfoKeys.NoSave;
        public const string Password = Core.Constants.AdditionalInfoKeys.Password;
        public const string ServerName = Core.Constants.AdditionalInfoKeys.ServerName;
        public const string UserName = Core.Constants.AdditionalInfoKeys.UserName;
        public const string WinAuthentification = Core.Constants.AdditionalInfoKeys.WinAuthentification;
    }
}
