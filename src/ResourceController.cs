/*
 * Loads story content from Unity Resources: Twine files for BIG and SMALL stories, bundled epubs,
 * and sprites and sounds by name. Start creates the lists, so LoadStories and LoadEpubs must not
 * run before it, and both return early once their lists are filled. Each loaded story goes into
 * the combined list that GetStories returns and into its per-kind list. An epub reuses the story
 * saved in its GameController checkpoint when one exists; otherwise its bytes are written to disk
 * and converted.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UEPub;
using OrbCreationExtensions;

/// <summary>
/// Resource controller.
/// </summary>
public class ResourceController : MonoBehaviour
{
	public const string PATH_BASIC_SPRITES = "Images/";
	public const string PATH_BIG_STORIES = "Stories/Big/";
	public const string PATH_SMALL_STORIES = "Stories/Small/";
    public const string PATH_EPUB = "Epubs/";
	public const string PATH_BASIC_SOUNDS = "Sounds/";

	public static ResourceController instance;

	private List<Story> stories;
	private List<Story> bigStories;
	private List<Story> smallStories;
    private List<Story> epubs;
	
	void Awake ()
	{
		//Check if instance already exists
		if (instance == null) 
		{
			//if not, set instance to this
			DontDestroyOnLoad (this); //This makes sure the script is applicable over all scenes and only one gameController is existant
			ResourceController.instance = this;
		} 
		else if (instance != this)
		{
			//Destroy gameManager. There can only be one. If one already exists, then we need to kill this one
			Destroy(this);
		}
	}
	
	void Start () 
	{
		stories = new List<Story> ();
		
		bigStories = new List<Story> ();
		smallStories = new List<Story> ();
        epubs = new List<Story>();
	}
	
	public void LoadStories(){
		// Checks only the combined list, which LoadEpubs also fills, so loading epubs first would
		// skip the Twine stories.
		if (stories.Count > 0) return;
		
		LoadingScreenController.instance.Show("Loading main story ...");
		
		TextAsset[] textAssets = Resources.LoadAll<TextAsset>(PATH_BIG_STORIES);

		foreach(TextAsset resource in textAssets) 
		{
			string cleanedStory = MinimizeStory(resource.text);
			// Each file is trimmed to its tw-storydata element before the XML import, and that
			// element's table is parsed into a Story.
			Hashtable twineStory = SimpleXmlImporter.Import(cleanedStory);
			
			Hashtable twineData = twineStory.GetHashtable("tw-storydata");
			
			var story = new Story();
			story.ParseTwine(twineData, StoryType.BIG);

			bigStories.Add(story);
			stories.Add(story);
		}
		
		// Small Stories
		LoadingScreenController.instance.Show("Loading tales ...");
		
		textAssets = Resources.LoadAll<TextAsset>(PATH_SMALL_STORIES);
		
		foreach(TextAsset resource in textAssets) 
		{
			string cleanedStory = MinimizeStory(resource.text);
			Hashtable twineStory = SimpleXmlImporter.Import(cleanedStory);
			
			Hashtable twineData = twineStory.GetHashtable("tw-storydata");
			
			var story = new Story();
			story.ParseTwine(twineData, StoryType.SMALL);

			smallStories.Add(story);
			stories.Add(story);
		}
	}

    public IEnumerator LoadEpubs(Callback callback){
		// If epubs are already loaded, the callback still runs, immediately.
		if (epubs.Count > 0) {
            callback();
            yield break;
        };

        LoadingScreenController.instance.Show("Loading ebook resources ...");

        TextAsset[] tmpStories = Resources.LoadAll<TextAsset>(PATH_EPUB);

        // The short waits give the loading screen a chance to show each message before the next
        // block of work.
        yield return new WaitForSeconds(0.1f);

        LoadingScreenController.instance.Show("Extracting ebooks ...");

        yield return new WaitForSeconds(0.1f);

		foreach(TextAsset textAsset in tmpStories) 
		{
            yield return LoadEpub(textAsset);
        }

        callback();
        yield return true;
    }
    
    private IEnumerator LoadEpub(TextAsset textAsset) {
        // Copy epub over to persistent data path
        string epubId = textAsset.name;
        
        Debug.Log("Epub Name: " + epubId);

        // An existing checkpoint means this epub was converted before, so its saved story is
        // reused and no file is written.
        CheckPoint checkpoint = GameController.instance.GetCheckPoint(epubId);
        Story story;

        if (checkpoint == null) {
            UEPubReader epubReader = WriteEpub(epubId + ".epub", textAsset.bytes, textAsset.bytes.Length);

            story = new Story();
            story.ConvertEpub2Twine(epubReader, epubId);
        } else {
            story = checkpoint.story;
        }

        stories.Add(story);
        epubs.Add(story);

        yield return true;
    }

	private string MinimizeStory(string html){
		int start = html.IndexOf("<tw-storydata");
		// Example: for "ab<tw-storydata>x</tw-storydata>c", start is 2 and end is the closing
		// tag's index plus 15. The substring keeps both tags and drops the text around them.
		int end = html.IndexOf("</tw-storydata>") + "</tw-storydata>".Length;
		return html.Substring(start, end - start);
	}

	public Sprite LoadSprite(string name){
		Debug.Log("Load sprite: " + name);
		Sprite sprite = Resources.Load<Sprite>(PATH_BASIC_SPRITES + name);
		// A missing sprite falls back to the placeholder. HasSprite loads without that fallback,
		// so it can tell the two cases apart.
		if (sprite == null) sprite = Resources.Load<Sprite>(PATH_BASIC_SPRITES + "placeholder");
		return sprite;
	}

	public bool HasSprite(string name){
		Sprite sprite = Resources.Load<Sprite>(PATH_BASIC_SPRITES + name);
		if (sprite == null) return false;
		return true;
	}

	public AudioClip LoadSound(string name){
		return Resources.Load<AudioClip>(PATH_BASIC_SOUNDS + name);
	}

	public List<Story> GetStories()
	{
		return stories;
	}

	public List<Story> GetEpubs() {
		return epubs;	
	}

	public List<Story> GetStories(List<string> filter)
	{
		// A null filter returns the live list itself. Otherwise matches keep list order, and each
		// story appears at most once because the inner loop stops at the first matching name.
		if (filter == null) return stories;

		List<Story> filteredStories = new List<Story> ();
		
		foreach(Story story in stories)
		{
			foreach(string constrain in filter)
			{
				if (story.Name.Equals(constrain))
				{
					filteredStories.Add(story);
					break;
				}
			}
		}
		return filteredStories;
	}
    
    public UEPubReader WriteEpub(String file, byte[] bytes, int size)
    {
        // Writes to persistentDataPath plus "/Epub" plus the file name, with FileMode.Create
        // replacing any earlier file, then builds a reader from the file name.
        FileStream fileStream = new FileStream(Application.persistentDataPath + "/Epub" + file, FileMode.Create);
        fileStream.Write(bytes, 0, size);
        fileStream.Close();
        fileStream.Dispose();
        Debug.Log("# written epub");

        return new UEPubReader(file);
    }
}
