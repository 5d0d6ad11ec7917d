using UnityEngine;
using P31RestKit;

using Ink.Runtime;

/// <summary>
/// Options screen; its back button returns to where the player came from.
/// </summary>
public class ViewOptions : View {
	// Use this for initialization
	void Start () {
        
	}
	

	// Update is called once per frame
	void Update () {
		
	}

    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {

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

    public void OnBack() {
        ViewController viewController = ViewController.instance;

        // check if the player came from the game
        if (viewController.GetPreviousView() == ViewController.instance.viewPassage) {
            StoryController.instance.ContinueStory();
        } else {
            // back to the main menu
            viewController.ChangeView(viewController.viewMenuStart);
        }
    }
}
