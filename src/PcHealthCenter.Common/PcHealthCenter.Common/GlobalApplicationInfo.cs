/*
 * Holds the application's display name, which a test expects inside an error message.
 */
namespace Intel.SBA.Common.Configuration
{
    public static class GlobalApplicationInfo
    {
        public const string PcHealthAppName = "PC Health Center";
    }
}
