// Stand-ins for the push notification plug-in (Upsight) and the device permission plug-in
// (UniAndroidPermission): this machine has no device, so init and register do nothing and every
// permission is granted.
using System;

public static class Upsight
{
    public static void init() { }
    public static void registerForPushNotifications() { }
}

public enum AndroidPermission { GET_ACCOUNTS, WRITE_EXTERNAL_STORAGE }

public static class UniAndroidPermission
{
    public static bool IsPermitted(AndroidPermission permission) { return true; }

    public static void RequestPremission(AndroidPermission permission, Action onAllow = null, Action onDeny = null)
    {
        if (onAllow != null) onAllow();
    }
}
