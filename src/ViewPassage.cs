using P31RestKit;
using UnityEngine;
using UnityEngine.UI;

using Ink.Runtime;

/// <summary>
/// Reading view; while hidden it stays active but invisible so its sounds keep working.
/// </summary>
public class ViewPassage : View {

    public bool isActive = false;

	// Use this for initialization
	void Start () {
		
	}

    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {
        SoundController.instance.StopEffects();

        // The Default camera layer is hidden while reading and shown again on Exit.
        CameraController.instance.ShowLayer(false, "Default");

        // Activate the gameObject
        this.SetActive(true);

        // Start the AnimationCoroutine to wait for the enter animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationEnter, false));

        // send telemetry data for user settings
        TelemetryParameters parameters = new TelemetryParameters();
        parameters.Add("font_size", FontController.instance.fontSize);
        parameters.Add("font_family", FontController.instance.font.fontInfo.Name);
        parameters.Add("master_volume", SoundController.instance.masterVolumeSlider.value);
        parameters.Add("music_volume", SoundController.instance.musicVolumeSlider.value);
        parameters.Add("effect_volume", SoundController.instance.effectVolumeSlider.value);
        Pops.instance.PostTelemetry("settings", parameters);
    }

    // View.Exit() - Called by the ViewController.ChangeView() method
    public override void Exit() {

        // Start the AnimationCoroutine to wait for the exit animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationExit, true));

        // Restores the layer hidden in Enter.
        CameraController.instance.ShowLayer(true, "Default");

        // might want to keep music running when going to another view
        SoundController.instance.StopEffects();

        // not ideal but it does help with clearning memory
        Resources.UnloadUnusedAssets();
        System.GC.Collect();

        // hide options and menus
        PassageMenuController.instance.Hide();
    }

    // View.SetActive(bool) - Called by the ViewController.ChangeView() method
    public override void SetActive(bool value) {
        // isActive reports logical visibility, since the GameObject itself stays active either
        // way.
        this.isActive = value;
        // Activate or deactivate the gameObject
        gameObject.SetActive(true);

        // always activate this so that things like sound effects can play

        // in stead of deactivate, just make it invisible, so that sounds can react to it
        if (value) {
            // Alpha, interactable and blocksRaycasts are set together; leaving blocksRaycasts on
            // would let the hidden view swallow clicks.
            gameObject.GetComponent<CanvasGroup>().alpha = 1;
            gameObject.GetComponent<CanvasGroup>().interactable = true;
            gameObject.GetComponent<CanvasGroup>().blocksRaycasts = true;
        } else {
            gameObject.GetComponent<CanvasGroup>().alpha = 0;
            gameObject.GetComponent<CanvasGroup>().interactable = false;
            gameObject.GetComponent<CanvasGroup>().blocksRaycasts = false;
        }
    }
}
