/*
 * Keeps a single startup component alive across scene loads and, on its first frame update, runs a
 * startup coroutine that always ends in GameController.instance.InitAfterLogin. With no saved
 * session it posts telemetry and continues; with a session and autoLogin on it tries session
 * authentication and continues after either outcome; otherwise it continues directly.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class AppStart : MonoBehaviour
{
    private static AppStart instance;
    public bool autoLogin = true;
    public bool simulateNewUser = false;
    private bool inited = false;

    void Awake()
    {
        // The first instance survives scene loads; any later copy removes only its own component.
        if (instance == null)
        {
            DontDestroyOnLoad(this);
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(this);
        }
    }

    void Start()
    {
    }

    IEnumerator Init()
    {
        ViewController.instance.Init();
        Application.targetFrameRate = 60;
        LoadingScreenController.instance.Show("Loading scene ...");


        if (simulateNewUser)
        {
            // Wipes all PlayerPrefs before the saved-session check runs.
            PlayerPrefs.DeleteAll();
        }

        if (!Pops.instance.HasSavedSession())
        {
            this.OnHasNeverLoggedIn();
            yield break;
        }

        if (autoLogin)
        {
            LoadingScreenController.instance.Show("Trying Auto Login ...");
            Pops.instance.SessionAuth(
                new JSONCallback((JSONObject response) => { this.OnSuccessAutoLogin(); }),
                new JSONCallback((JSONObject response) => { this.OnFailAutoLogin(); })
            );
        }
        else
        {
            GameController.instance.InitAfterLogin();
        }
    }

    void Update()
    {
        // Init starts on the first Update, not in Start; the flag stops later frames from
        // restarting it.
        if (!inited)
        {
            StartCoroutine(Init());
            inited = true;
        }
    }

    void OnSuccessAutoLogin()
    {
        Pops.instance.PostTelemetry("login", null);
        GameController.instance.InitAfterLogin();
    }

    void OnFailAutoLogin()
    {
        Pops.instance.PostTelemetry("start_auto_login_fail", null);
        // A failed auto-login still proceeds; only the telemetry event name differs from success.
        GameController.instance.InitAfterLogin();
    }


    void OnHasNeverLoggedIn()
    {
        Pops.instance.PostTelemetry("start_has_never_logged_in", null);
        GameController.instance.InitAfterLogin();
    }
}
