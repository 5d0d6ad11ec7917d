// Stand-in for the app store billing plug-in (Prime31 GoogleIAB). This machine has no app store,
// so it answers unpaid: init reports billing supported, queryInventory reports no purchases and
// purchaseProduct reports a failed purchase. Events arrive on the engine's main loop, as the
// store's replies do. Only a test's own call to CompletePurchaseForTest makes a purchase succeed.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Prime31
{
    public class GooglePurchase
    {
        public string productId;
        public override string ToString() { return "GooglePurchase " + productId; }
    }

    public class GoogleSkuInfo
    {
        public string productId;
    }

    public static class GoogleIABManager
    {
        public static event Action billingSupportedEvent;
        public static event Action<string> billingNotSupportedEvent;
        public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
        public static event Action<string> queryInventoryFailedEvent;
        public static event Action<string, string> purchaseCompleteAwaitingVerificationEvent;
        public static event Action<GooglePurchase> purchaseSucceededEvent;
        public static event Action<string, int> purchaseFailedEvent;
        public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
        public static event Action<string> consumePurchaseFailedEvent;

        internal static void BillingSupported() { Engine.RunOnMainThread(() => { if (billingSupportedEvent != null) billingSupportedEvent(); }); }

        internal static void InventoryQueried(List<GoogleSkuInfo> skus)
        {
            Engine.RunOnMainThread(() => { if (queryInventorySucceededEvent != null) queryInventorySucceededEvent(new List<GooglePurchase>(), skus); });
        }

        internal static void PurchaseFailed(string sku)
        {
            Engine.RunOnMainThread(() => { if (purchaseFailedEvent != null) purchaseFailedEvent("no app store on this machine: " + sku + " not bought", 3); });
        }

        /// <summary>For tests only; nothing in the program calls it. Reports a purchase of sku as done.</summary>
        public static void CompletePurchaseForTest(string sku)
        {
            if (purchaseSucceededEvent != null) purchaseSucceededEvent(new GooglePurchase { productId = sku });
        }
    }

    public static class GoogleIAB
    {
        public static void init(string publicKey) { GoogleIABManager.BillingSupported(); }

        public static void queryInventory(string[] skus)
        {
            GoogleIABManager.InventoryQueried(skus.Select(s => new GoogleSkuInfo { productId = s }).ToList());
        }

        public static void purchaseProduct(string sku) { GoogleIABManager.PurchaseFailed(sku); }
    }

    public static class Utils
    {
        public static void logObject(object obj) { Debug.Log(obj); }
    }
}
