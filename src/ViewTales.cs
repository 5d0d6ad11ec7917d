/*
 * Lists the SMALL-type story checkpoints as large cards sorted by chapter, where each card's
 * button asks StoreController to unlock its story. Enter builds the cards and keeps them in
 * children. Exit tears them down and then unloads unused assets and forces a garbage collection.
 * Enter does not clear old cards, so it relies on Exit having run before it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ViewTales : View {


	public GameObject storiesContent;
	public GameObject bigStoryPrefab;
	public GameObject spacerPrefab;

	private StoryController storyController;
	private GameController gameController;

	private List<GameObject> children = new List<GameObject>();

	private Dictionary<StoryStatus, int> orderMap;

	public override void Enter ()
	{
		storyController = StoryController.instance;
		gameController = GameController.instance;

		SetActive(true);
		StartCoroutine(WaitForAnimation(animationEnter, false));

		RenderStories(gameController.GetCheckPoints(StoryType.SMALL));


	}

	public void RenderStories(List<CheckPoint> checkpoints){

		// Sorts by chapter in ascending order.
		checkpoints.Sort((cp1, cp2) => cp1.story.data.chapter.CompareTo(cp2.story.data.chapter));

		foreach(var checkpoint in checkpoints){

			var story = checkpoint.story;
			var interactable = true;


			RenderBigStory(story, checkpoint, interactable);

		}
	}

	
	


	void RenderBigStory(Story story, CheckPoint checkpoint, bool interactable){
		var child = Instantiate(bigStoryPrefab);
		child.transform.SetParent(storiesContent.transform, false);
		children.Add(child);

		var helper = child.GetComponent<StoryListItemHelper>();
		// Passes the scroll content to the card's image-size helper as its target.
		helper.adjustImageSize.SetTarget(storiesContent);
		helper.text.text = story.data.title;
		helper.lockImage.gameObject.SetActive(false);
		helper.image.sprite = ResourceController.instance.LoadSprite(story.data.coverImage);
		
		
		var localStory = story;
		var button = helper.button;
		button.interactable = interactable;

		// The click handler captures the story, so every card unlocks its own story.
		button.onClick.AddListener(delegate {
			StoreController.instance.UnlockStory(localStory); 
		});
		
	}
	
	

	

	public override void Exit ()
	{	

		StartCoroutine(WaitForAnimation(animationExit, true));
		foreach(var child in children){
			// Listeners are removed only from a Button on the card's root object, if it has one.
			var button = child.GetComponent<Button>();
			if(button != null){
				button.onClick.RemoveAllListeners();
			}
			Destroy(child);
		}

		children.Clear();
		// Runs after the cards are destroyed, so the cover sprites they loaded can be unloaded.
		Resources.UnloadUnusedAssets();
		GC.Collect();
	}

	public override void SetActive (bool value)
	{
		gameObject.SetActive (value);
	}
}
