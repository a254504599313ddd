/*
 * Checks whether Google Play Services can be used with the context saved by SetContext, so
 * SetContext must be called first.
 */
using Android.Content;
using Android.Gms.Common;
using TokenLib;

namespace XToken.Droid.Push
{
    static class Availability
    {
        private static Context context;

        internal static void SetContext(Context context)
        {
            Availability.context = context;
        }

        internal static bool PlayServicesAvailable()
        {
            var res = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(context);
            // Any result other than Success returns false. Before that it logs the library's error
            // text when the user can resolve the problem, and "unavailable" otherwise.
            if (res != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(res))
                {
                    Logger.LogImportant("play_services_error", GoogleApiAvailability.Instance.GetErrorString(res));
                }
                else
                {
                    Logger.LogImportant("play_services_error", "unavailable");
                }
                return false;
            }
            return true;
        }
    }
}
