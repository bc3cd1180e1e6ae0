using UnityEngine;

namespace TORVATRA.Unity
{
    public class DMP
    {
        public static void Spend(double amount)
        {
            // A new Java class handle is created on every call and disposed when the call ends.
            using var aiad = new AndroidJavaClass("com.torvatra.asdk.api.dmp.AiadSdkWrapper");
            aiad.CallStatic("spend", amount);
        }
    }
}
