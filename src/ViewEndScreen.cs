/*
 * End-of-chapter screen that shows either a victory or a death outcome. Start wires the four
 * buttons to their handlers. Render sets the title, which buttons are visible and which background
 * is shown. Enter and Exit run the shared view animations. Render must run before any click,
 * because the next-chapter and reset handlers read the story it stores.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Pixelplacement;

public class ViewEndScreen : View {

    public TMPro.TextMeshProUGUI endTitle;
    public Button nextChapterButton;
    public Button returnToCheckpointButton;
    public Button resetButton;
    public Button menuButton;

    // Background images
    public Image deathImage;
    public Image victoryImage;


    /// <summary>
    /// Set by Render and read by the click handlers, so it stays null until Render has run once.
    /// </summary>
    private Story story;

    // Use this for initialization
    void Start () {
        menuButton.onClick.AddListener(OnClickBackToMenu);
        nextChapterButton.onClick.AddListener(OnClickNextChapter);
        returnToCheckpointButton.onClick.AddListener(OnClickLoadCheckpoint);
        resetButton.onClick.AddListener(OnClickResetChapter);
    }
	
    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {

        this.SetActive(true);

        // Start the AnimationCoroutine to wait for the enter animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationEnter, false));
    }

    // Render the loaded data
    public void Render(Story story, Hashtable variables, bool victory) {

        this.story = story;
        this.menuButton.gameObject.SetActive(false); // hide by default, only show when victory over all books

        if (victory) {
            endTitle.text = "Chapter " + story.data.chapter + " complete!";
            returnToCheckpointButton.gameObject.SetActive(false);
            nextChapterButton.gameObject.SetActive(true);
            resetButton.gameObject.SetActive(false);
            victoryImage.gameObject.SetActive(true);
            deathImage.gameObject.SetActive(false);
            // A null result means no later big checkpoint exists, so the menu button replaces the
            // next-chapter button; OnClickNextChapter repeats this same lookup.
            var nextCheckpoint = GameController.instance.GetNextBigCheckPoint(this.story.Name);
            if (nextCheckpoint == null) {
                nextChapterButton.gameObject.SetActive(false);
                this.menuButton.gameObject.SetActive(true);
            }

        } else {
            // All playing sounds are stopped first so the death effect starts on its own.
            SoundController.instance.StopAll();
            SoundController.instance.Play("effects/death", false, 1f);

            endTitle.text = "Game Over";
            returnToCheckpointButton.gameObject.SetActive(false);
            nextChapterButton.gameObject.SetActive(false);
            resetButton.gameObject.SetActive(true);
            victoryImage.gameObject.SetActive(false);
            deathImage.gameObject.SetActive(true);
        }
    }

    // View.Exit() - Called by the ViewController.ChangeView() method
    public override void Exit() {
        // Start the AnimationCoroutine to wait for the exit animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationExit, true));
    }

    public void OnClickBackToMenu() {
        ViewController.instance.ChangeView(ViewController.instance.viewChapters);
    }

    public void OnClickNextChapter() {
        var nextCheckpoint = GameController.instance.GetNextBigCheckPoint(this.story.Name);
        // This dereferences nextCheckpoint without a check, relying on Render having hidden this
        // button whenever the lookup returned null.
        StoreController.instance.UnlockStory(nextCheckpoint.story);
    }

    public void OnClickLoadCheckpoint() {
        // The order matters: the last checkpoint is loaded first, so ContinueStory resumes from it
        // rather than from the current state.
        StoryController.instance.LoadLastCheckpoint();
        StoryController.instance.ContinueStory();
    }

    public void OnClickResetChapter() {

        // Only the second callback acts, resetting the story stored by Render; the first leaves
        // everything unchanged.
        ModalController.instance.CreateDialog(
            "Warning!",        
            "Progress will be lost if you restart the chapter. Please think twice before pressing restart.",
            "Restart",
            () => { },
            () => { 
                StoryController.instance.ResetStory(story);
            }
        );
    }

    // View.SetActive(bool) - Called by the ViewController.ChangeView() method
    public override void SetActive(bool value) {
        // Activate or deactivate the gameObject
        gameObject.SetActive(value);
    }
}
