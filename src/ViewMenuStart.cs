using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Start menu whose buttons depend on whether there is progress to continue.
/// </summary>
public class ViewMenuStart : View {

    public Button startButton;
    public Button continueButton;
    public Button chaptersButton;

    // Use this for initialization
    void Start () {
        
	}
	

	// Update is called once per frame
	void Update () {
		
	}

    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {

        // Title music starts only when nothing is playing, so it is not restarted when returning
        // here.
        SoundController.instance.PlayMusicIfNoMusic("Music/01_Main_Title");

        // Activate the gameObject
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

    // View.SetActive(bool) - Called by the ViewController.ChangeView() method
    public override void SetActive(bool value) {
        // Activate or deactivate the gameObject
        gameObject.SetActive(value);
    }

    /// <summary>
    /// With progress: continue and chapters shown, start hidden; without progress: start only.
    /// </summary>
    public void ShowContinue(bool showContinue) {
        if (showContinue) {
            continueButton.gameObject.SetActive(true);
            startButton.gameObject.SetActive(false);
            chaptersButton.gameObject.SetActive(true);

        } else {
            continueButton.gameObject.SetActive(false);
            startButton.gameObject.SetActive(true);
            chaptersButton.gameObject.SetActive(false);
        }
    }
}
