/*
 * Lists EPUB stories as large cover items. Enter starts a coroutine that loads the epubs, then in
 * its callback refreshes checkpoints, renders the EPUB checkpoints sorted by chapter and hides the
 * loading screen. Each item shows the title and cover, plus a lock when the store does not own it,
 * and a click asks the store to unlock that story. Spawned items are tracked in children so
 * Refresh and Exit can destroy them.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class ViewEpubs : View {

    // outlets
    public GameObject storiesContent;

    // prefabs
    public GameObject bigStoryPrefab;
    public GameObject spacerPrefab;

    private StoryController storyController;
    private GameController gameController;

    private Dictionary<StoryStatus, int> orderMap;

    private List<GameObject> children = new List<GameObject>();

    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {

        // Refresh reads gameController, so it needs Enter to have run first.
        this.storyController = StoryController.instance;
        this.gameController = GameController.instance;

        this.SetActive(true);

        // Start the AnimationCoroutine to wait for the enter animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationEnter, false));

        StartCoroutine(ResourceController.instance.LoadEpubs(delegate () {

            GameController.instance.InitNewCheckpoints();

            this.RenderStories(gameController.GetCheckPoints(StoryType.EPUB));

            LoadingScreenController.instance.Hide();
        }));
    }

    public void RenderStories(List<CheckPoint> checkpoints) {

        // Sorts the caller's list in place in ascending chapter order; for example, chapters 3, 1,
        // 2 render as 1, 2, 3.
        checkpoints.Sort((CheckPoint cp1, CheckPoint cp2) => cp1.story.data.chapter.CompareTo(cp2.story.data.chapter));

        foreach (CheckPoint checkpoint in checkpoints) {
            Story story = checkpoint.story;
            this.RenderBigStory(story, checkpoint);
        }

    }

    private void RenderBigStory(Story story, CheckPoint checkpoint) {

        GameObject storyGameObject = GameObject.Instantiate(this.bigStoryPrefab);
        storyGameObject.transform.SetParent(storiesContent.transform, false);
        this.children.Add(storyGameObject);

        StoryListItemHelper helper = storyGameObject.GetComponent<StoryListItemHelper>();
        helper.adjustImageSize.SetTarget(storiesContent);

        TMPro.TextMeshProUGUI txt = helper.text;
        txt.text = story.data.title;
        Image lockImage = helper.lockImage;
        // The lock is visible only while the epub is not owned.
        lockImage.gameObject.SetActive(!StoreController.instance.OwnsEpub(story.Name));
        Image img = helper.image;
        img.sprite = ResourceController.instance.LoadSprite(story.data.coverImage);

        // The listener captures this story, so each item unlocks its own story.
        Story localStory = story;
        Button button = helper.button;
        button.onClick.AddListener(() =>
        {
            StoreController.instance.UnlockStory(localStory);

        });

    }

    public void Refresh() {
        foreach (GameObject gameObject in this.children) {
            // Listeners are removed only where a Button sits on the child's root object; the
            // object is destroyed either way.
            Button button = gameObject.GetComponent<Button>();
            if (button != null) {
                button.onClick.RemoveAllListeners();
            }
            Destroy(gameObject);
        }
        this.children.Clear();
        // Rebuilds from the current checkpoints without reloading epubs or calling
        // InitNewCheckpoints.
        RenderStories(gameController.GetCheckPoints(StoryType.EPUB));
    }

    // View.Exit() - Called by the ViewController.ChangeView() method
    public override void Exit() {

        // Start the AnimationCoroutine to wait for the exit animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationExit, true));
        // Items are destroyed right after the exit animation starts, not after it ends.
        foreach (GameObject gameObject in this.children) {
            Button button = gameObject.GetComponent<Button>();
            if (button != null) {
                button.onClick.RemoveAllListeners();
            }
            Destroy(gameObject);
        }
        this.children.Clear();
        // Once the items are destroyed, their cover sprites can be unloaded, and a collection is
        // then forced.
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }

    // View.SetActive(bool) - Called by the ViewController.ChangeView() method
    public override void SetActive(bool value) {
        // Activate or deactivate the gameObject
        gameObject.SetActive(value);
    }

}
