/*
 * Declares two enums: where a notification routes (main app activity, activity or service), and
 * which action it carries: ask, approve or reject.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics;
using Android.Util;

using Firebase.Messaging;
using AndroidX.Core.App;

using com.alrilix.tokenlib.config;
using Android.Media;
using Android.Net;

namespace XToken.Droid.Push
{
    enum RoutingType
    {
        MAIN_APP_ACTIVITY, 
        ACTIVITY,
        SERVICE
    }

    enum PushNotificationActionType
    {
        ASK, APPROVE, REJECT
    }
}
