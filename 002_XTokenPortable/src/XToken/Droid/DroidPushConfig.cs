/*
 * Passes the device's Firebase instance ID token to App.SetPushData, either fetched on a
 * background thread or handed in directly; a null token is ignored.
 */
using System.Threading.Tasks;
using Android.Gms.Extensions;
using TokenLib;
using XTokenPortable;

namespace XToken.Droid {
    class DroidPushConfig : IPushConfig {
        public void Update() {
            Task.Run(async () => {
                var instanceIdResult = await Firebase.Iid.FirebaseInstanceId.Instance.GetInstanceId().AsAsync<Firebase.Iid.IInstanceIdResult>();
                Update(instanceIdResult.Token);
            });
        }

        public void Update(string token) {
            if(token != null) {
                App.SetPushData(token);
            }
        }
    }
}
