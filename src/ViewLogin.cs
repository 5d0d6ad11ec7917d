using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using P31RestKit;

/// <summary>
/// Login form; an offline error lets the player continue as if logged in.
/// </summary>
public class ViewLogin : View {

    public InputField email;
    public InputField password;
    public Button loginButton;
    public Text errorMessage;

    // Use this for initialization
    void Start () {
        
	}

    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {

        // Prefills the last email saved by a successful or offline login.
        if (PlayerPrefs.HasKey("email")) {
            email.text = PlayerPrefs.GetString("email");
        }

        // Password is always cleared on entry and never stored.
        password.text = string.Empty;

        SoundController.instance.PlayMusicIfNoMusic("Music/01_Main_Title");

        SetInteractable(true);
        this.SetActive(true);

        // Start the AnimationCoroutine to wait for the enter animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationEnter, false));
    }

    // Render the loaded data
    public void Render() {

    }

    // View.Exit() - Called by the ViewController.ChangeView() method
    public override void Exit() {
        // Start the AnimationCoroutine to wait for the exit animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationExit, true));
    }

    public void Login() {

        // Reports the click before the attempt, so it is sent whether or not login succeeds.
        Pops.instance.PostTelemetry("login_clicked", null);

        this.errorMessage.text = string.Empty;
        // Inputs are locked while the request is pending; each error path must unlock them.
        this.SetInteractable(false);

        Pops.instance.Login(
            this.email.text, 
            this.password.text,
            delegate (JSONObject response) { // onSuccess
                this.OnSuccessLogin();
            },
            delegate (JSONObject response) { // onError
                string result = response.GetField("result").str;
                // Offline is not treated as failure: confirming runs the success path, cancelling
                // only unlocks the form.
                if(result == "offline") {
                    ModalController.instance.CreateDialog(
                        "Offline", 
                        "No internet connection, please continue offline if you want.", 
                        "Continue", 
                        () => {
                            this.SetInteractable(true);
                        },
                        // if no internet connection is specified, continue
                        this.OnSuccessLogin
                     );
                } else {
                    this.SetInteractable(true);
                    // Assumes non-offline error responses carry errorCode and errorMessage fields.
                    string errorCode = response.GetField("errorCode").str;
                    string errorMessage = response.GetField("errorMessage").str;
                    this.errorMessage.text = result + " : " + errorCode + " : " + errorMessage;
                }
            }
        );
    }

    public void BackToGame() {

        Pops.instance.PostTelemetry("back_to_game", null);

        ViewController viewController = ViewController.instance;
        // hack to go back to main menu
        if (viewController.GetPreviousView() == viewController.viewOptions) {
            ViewController.instance.ChangeView(ViewController.instance.viewOptions);
        } else {
            ViewController.instance.ChangeView(ViewController.instance.viewMenuStart);
        }
    }

    public void ToggleSandbox(bool value) {
        Pops.instance.BuildRoutes(value);
    }

    private void OnSuccessLogin() {
        // The email is saved even on the offline path, so it is prefilled next time.
        PlayerPrefs.SetString("email", email.text);
        PlayerPrefs.Save();

        Pops.instance.PostTelemetry("login", null);
        Debug.Log("OnSuccessLogin()");
        GameController.instance.InitAfterLogin();
    }

    /// <summary>
    /// Toggles the button and both fields together.
    /// </summary>
    private void SetInteractable(bool value) {
        loginButton.interactable = value;
        email.interactable = value;
        password.interactable = value;
    }


    // View.SetActive(bool) - Called by the ViewController.ChangeView() method
    public override void SetActive(bool value) {
        // Activate or deactivate the gameObject
        gameObject.SetActive(value);
    }
}
