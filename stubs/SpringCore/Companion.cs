// Stand-in for the reader SDK's Companion service access: only the service's URL, user-given or detected.
namespace SpringCard.SpringCore.Direct
{
    public class CompanionDirectDevice
    {
        public static string UserApiUrl = null;
        public static string DetectedApiUrl = null;

        public static string ApiUrl()
        {
            return UserApiUrl ?? DetectedApiUrl;
        }
    }
}
