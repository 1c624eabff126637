namespace WinRansomProtect.Core
{
    public static class RegistryProtector
    {
        public static AppConfig Config { get; set; }
    }
}
