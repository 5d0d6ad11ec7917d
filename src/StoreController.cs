/*
 * Tracks which store products the player owns and controls access to stories based on ownership or
 * an optional login. Ownership is held in savedPurchases. It is filled from a text file under
 * persistentDataPath, from PopsInventory through sku2pops, and from Google Play billing callbacks
 * that arrive as Prime31 GoogleIABManager events. Each change is written back to the same file.
 * Init must be called to fill the mapping and load saved state, and UnlockStory then chooses
 * between opening a story through StoryController, starting a purchase, or showing the login
 * dialog.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Prime31;
using System.IO;
using OrbCreationExtensions;

/// <summary>
/// Holds values while the transaction file is read or written; its fields mirror savedPurchases and
/// hasRegistered.
/// </summary>
[System.Serializable]
class TransactionData
{
    public Hashtable savedPurchases;
    public bool hasRegistered = false;
}

public class StoreController : MonoBehaviour
{
    /// <summary>
    /// Appended to Application.persistentDataPath. The file holds the header line, then the
    /// registration flag, then one owned product id per line.
    /// </summary>
    const string transactionPath = "/transactions2.dat";
    const string transactionHeader = "transactions";

    public static StoreController instance;

    public int registerChapter = 2;
    /// <summary>
    /// Stored in the transaction file. Once true, the register chapter opens without the login
    /// check.
    /// </summary>
    bool hasRegistered = false;
    /// <summary>
    /// Not stored in the file, so the login dialog appears at most once per run. The next click on
    /// that chapter lets the reader through without logging in.
    /// </summary>
    bool hasShownRegistered = false;

    /// <summary>
    /// Store product ids queried from Google Play, each of which needs an entry in sku2pops.
    /// </summary>
    string[] skus = new string[] {"blackadderbook1", "blackadderbook2", "blackadderbook3", "blackadderbook4", "blackadderbook5", "blackadderbook6" };

    /// <summary>
    /// Maps a store product id to an array of ids that are checked with PopsInventory.OwnsProduct.
    /// It is filled in Init.
    /// </summary>
    Hashtable sku2pops = new Hashtable();

    /// <summary>
    /// Keys are owned product ids and values are always true, so only the presence of a key
    /// matters.
    /// </summary>
    Hashtable savedPurchases = new Hashtable();

    bool isStoreEnabled = false;

    void Awake()
    {
        if (instance == null)
        {
            //If I am the first instance, make me the Singleton
            DontDestroyOnLoad(this);
            instance = this;
        }
        else
        {
            //If a Singleton already exists and you find
            //another reference in scene, destroy it!
            if (this != instance)
                Destroy(this);
        }
    }

    public void Init()
    {
        sku2pops["blackadderbook1"] = new string[] { "CKCK02BDI0000001", "CKCK02BSK0000001" };
        sku2pops["blackadderbook2"] = new string[] { "WRWR01BDI0000001" };
        sku2pops["blackadderbook3"] = new string[] { "WRWR01BDI0000002" };
        sku2pops["blackadderbook4"] = new string[] { "CKCK02BDI0000002" };
        sku2pops["blackadderbook5"] = new string[] { "WVWV01BDI0000002", "WVWV01BSK0000001" };
        sku2pops["blackadderbook6"] = new string[] { "CKCK02BDI0000004", "CKCK02BSK0000002" };
        // Loading runs before UpdatePurchasesFromPops so that products already on file are skipped
        // there.
        LoadCompletedTransactions();
        UpdatePurchasesFromPops();
    }

    public void UnlockStory(Story story)
    {
        StoryController storyController = StoryController.instance;
        if (story.Type == StoryType.EPUB)
        {
            // EPUB stories are looked up by story.Name, which must equal a store product id for
            // ownership to be found.
            if(savedPurchases.ContainsKey(story.Name))
            {
                SoundController.instance.Play("Melodic/menuclick");
                storyController.OnClickStory(story);
            }
            else
            {
                TelemetryParameters dimensions = new TelemetryParameters();
                dimensions.Add("sku", story.Name);
                Pops.instance.PostTelemetry("clicked_buy_epub", dimensions);

                // Ownership is not recorded here; it is added later by purchaseSucceededEvent.
                GoogleIAB.purchaseProduct(story.Name);
            }
        }
        else
        {
            // Only the chapter equal to registerChapter is gated, and only until hasRegistered
            // becomes true.
            if (story.data.chapter == registerChapter && !hasRegistered)
            {
                if (Pops.instance.IsLoggedIn())
                {
                    Pops.instance.PostTelemetry("register_chapter_unlocked", null);
                    SoundController.instance.Play("Melodic/menuclick");
                    storyController.OnClickStory(story);
                    hasRegistered = true;
                    // Saving here stores hasRegistered, so later runs skip this check.
                    SaveCompletedTransactions();
                }
                else
                {
                    if (hasShownRegistered)
                    {
                        Pops.instance.PostTelemetry("register_chapter_skipped", null);
                        SoundController.instance.Play("Melodic/menuclick");
                        storyController.OnClickStory(story);
                    }
                    else
                    {
                        hasShownRegistered = true;
                        Pops.instance.PostTelemetry("register_chapter_dialog_displayed", null);
                        // Neither dialog button opens the story. The reader has to click the
                        // chapter again, and hasShownRegistered then lets them through.
                        ModalController.instance.CreateDialog("Paradox", "Login to your Paradox account (optional)", "Login", () => {
                            Pops.instance.PostTelemetry("register_chapter_dialog_closed", null);
                        }, () => {
                            Pops.instance.PostTelemetry("register_chapter_dialog_confirm", null);
                            ViewController.instance.ChangeView(ViewController.instance.viewLogin);
                        });
                    }
                }
            }
            else
            {
                SoundController.instance.Play("Melodic/menuclick");
                storyController.OnClickStory(story);
            }
        }
    }

    public bool OwnsEpub(string storyName)
    {
        return savedPurchases.ContainsKey(storyName);
    }

    public void Restore()
    {
        Pops.instance.PostTelemetry("restore_purchases", null);
        GoogleIAB.queryInventory(skus);
    }

    /// <summary>
    /// For each store product not already owned, marks it owned if PopsInventory owns any of its
    /// mapped ids. Every matching id saves the file and posts telemetry, so a product with two
    /// owned ids is reported twice. It also sets hasRegistered when logged in, but does not save
    /// that change itself.
    /// </summary>
    void UpdatePurchasesFromPops()
    {
        foreach(string sku in skus)
        {
            if (savedPurchases.ContainsKey(sku))
                continue;

            // Every id in skus needs an entry here, which Init provides.
            string[] popsSkus = (string[])sku2pops[sku];

            foreach (string popsSku in popsSkus)
            {
                if (PopsInventory.instance.OwnsProduct(popsSku))
                {
                    savedPurchases[sku] = true;
                    SaveCompletedTransactions();

                    TelemetryParameters dimensions = new TelemetryParameters();
                    dimensions.Add("sku", popsSku);
                    Pops.instance.PostTelemetry("got_ebook_from_pops", dimensions);
                }
            }
        }

        if(Pops.instance.IsLoggedIn())
        {
            hasRegistered = true;
        }
    }

    /// <summary>
    /// A missing file leaves the current state as it is. A wrong header or fewer than two lines
    /// empties savedPurchases and clears hasRegistered. A flag that cannot be parsed reads as
    /// false, and blank lines are skipped.
    /// </summary>
    void LoadCompletedTransactions()
    {
        string path = Application.persistentDataPath + transactionPath;
        if (!File.Exists(path)) return;

        string[] lines = File.ReadAllLines(path);
        TransactionData data = new TransactionData();
        data.savedPurchases = new Hashtable();
        if (lines.Length > 1 && lines[0] == transactionHeader)
        {
            bool.TryParse(lines[1], out data.hasRegistered);
            for (int i = 2; i < lines.Length; i++)
            {
                if (lines[i].Length > 0)
                    data.savedPurchases[lines[i]] = true;
            }
        }

        savedPurchases = data.savedPurchases;
        hasRegistered = data.hasRegistered;
    }

    /// <summary>
    /// Rewrites the whole file from the current state, using the layout that
    /// LoadCompletedTransactions reads.
    /// </summary>
    void SaveCompletedTransactions()
    {
        TransactionData data = new TransactionData();
        data.hasRegistered = hasRegistered;
        data.savedPurchases = savedPurchases;

        List<string> lines = new List<string>();
        lines.Add(transactionHeader);
        lines.Add(data.hasRegistered.ToString());
        foreach (DictionaryEntry entry in data.savedPurchases)
        {
            lines.Add(entry.Key.ToString());
        }
        File.WriteAllLines(Application.persistentDataPath + transactionPath, lines.ToArray());
    }

#region Start

    void Start()
    {
        string key = "Our key from google API";
        key = "YOUR_GOOGLE_PLAY_PUBLIC_KEY";
        GoogleIAB.init(key);

        // Results arrive through queryInventorySucceededEvent, and Restore uses the same path.
        GoogleIAB.queryInventory( skus );
    }

    #endregion

#region Billing Events

    void billingSupportedEvent()
    {
        isStoreEnabled = true;
        Debug.Log( "billingSupportedEvent" );
    }

    void billingNotSupportedEvent( string error )
    {
        isStoreEnabled = false;
        Debug.Log( "billingNotSupportedEvent: " + error );
    }

    /// <summary>
    /// Only adds ownership; products missing from the result are not removed.
    /// </summary>
    void queryInventorySucceededEvent( List<GooglePurchase> purchases, List<GoogleSkuInfo> skus )
    {
        Debug.Log( string.Format( "queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count ) );
        Prime31.Utils.logObject( purchases );
        Prime31.Utils.logObject( skus );

        foreach (GooglePurchase purchase in purchases)
        {
            savedPurchases[purchase.productId] = true;
        }
        SaveCompletedTransactions();
    }

    void queryInventoryFailedEvent( string error )
    {
        Debug.Log( "queryInventoryFailedEvent: " + error );
    }

    void purchaseCompleteAwaitingVerificationEvent( string purchaseData, string signature )
    {
        Debug.Log( "purchaseCompleteAwaitingVerificationEvent. purchaseData: " + purchaseData + ", signature: " + signature );
    }

    void purchaseSucceededEvent( GooglePurchase purchase )
    {
        Debug.Log("purchaseSucceededEvent: " + purchase);
        TelemetryParameters dimensions = new TelemetryParameters();
        dimensions.Add("sku", purchase.productId);
        Pops.instance.PostTelemetry("purchase_succeeded", dimensions);

        // The purchase is recorded and saved before the epub list is refreshed, so the refreshed
        // view sees it.
        savedPurchases[purchase.productId] = true;
        SaveCompletedTransactions();
        (ViewController.instance.viewEpubs as ViewEpubs).Refresh();
    }

    void purchaseFailedEvent( string error, int response )
    {
        Pops.instance.PostTelemetry("purchase_failed", null);
        Debug.Log( "purchaseFailedEvent: " + error + ", response: " + response );
    }

    void consumePurchaseSucceededEvent( GooglePurchase purchase )
    {
        Debug.Log( "consumePurchaseSucceededEvent: " + purchase );
    }

    void consumePurchaseFailedEvent( string error )
    {
        Debug.Log( "consumePurchaseFailedEvent: " + error );
    }

    #endregion


    #region Event Management

    /// <summary>
    /// Each handler added here is removed in OnDisable, so a disabled controller receives no
    /// billing callbacks.
    /// </summary>
    void OnEnable()
    {
        // Listen to all billing events
        GoogleIABManager.billingSupportedEvent += billingSupportedEvent;
        GoogleIABManager.billingNotSupportedEvent += billingNotSupportedEvent;
        GoogleIABManager.queryInventorySucceededEvent += queryInventorySucceededEvent;
        GoogleIABManager.queryInventoryFailedEvent += queryInventoryFailedEvent;
        GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += purchaseCompleteAwaitingVerificationEvent;
        GoogleIABManager.purchaseSucceededEvent += purchaseSucceededEvent;
        GoogleIABManager.purchaseFailedEvent += purchaseFailedEvent;
        GoogleIABManager.consumePurchaseSucceededEvent += consumePurchaseSucceededEvent;
        GoogleIABManager.consumePurchaseFailedEvent += consumePurchaseFailedEvent;
    }

    void OnDisable()
    {
        // Remove all event handlers
        GoogleIABManager.billingSupportedEvent -= billingSupportedEvent;
        GoogleIABManager.billingNotSupportedEvent -= billingNotSupportedEvent;
        GoogleIABManager.queryInventorySucceededEvent -= queryInventorySucceededEvent;
        GoogleIABManager.queryInventoryFailedEvent -= queryInventoryFailedEvent;
        GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= purchaseCompleteAwaitingVerificationEvent;
        GoogleIABManager.purchaseSucceededEvent -= purchaseSucceededEvent;
        GoogleIABManager.purchaseFailedEvent -= purchaseFailedEvent;
        GoogleIABManager.consumePurchaseSucceededEvent -= consumePurchaseSucceededEvent;
        GoogleIABManager.consumePurchaseFailedEvent -= consumePurchaseFailedEvent;
    }

    #endregion
}
