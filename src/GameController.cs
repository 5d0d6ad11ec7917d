/*
 * Owns the player's saved progress: a table of checkpoints keyed by story name, plus the current
 * story's name, binary-serialized to a per-user file under the persistent data path.
 * InitAfterLogin drives startup: once the inventory load completes, it loads stories, reads the
 * save file, adds blank checkpoints for unseen stories and refreshes stored story objects. Then it
 * hands control to StoryController and the start menu. Every method that changes progress ends in
 * Save, which rewrites the whole file. Quality, install id, external link and Android permission
 * helpers live here too.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Uniject;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// GameController - manages the basic game logic and flow
/// </summary>
public class GameController : MonoBehaviour 
{
	public static GameController instance;

	public Slider qualitySlider;
	
    ViewController viewController;
	PopsInventory popsInventory;
	ResourceController resourceController;
	StoryController storyController;
	Pops pops;

	string currentStoryName = string.Empty;
	/// <summary>
	/// Maps story name to CheckPoint. LoadCheckPoints replaces it with the deserialized table, and
	/// Save writes it back.
	/// </summary>
	Hashtable ownedStories = new Hashtable();

	/// <summary>
	/// These three parts build the save file name in GetSavePath.
	/// </summary>
	string savedDataPath = "/game";
	string savedVersion = "80";
	string savedSuffix = ".dat";

	//Awake is always called before any Start functions
	void Awake ()
	{
		
		//Check if instance already exists
		if (instance == null) 
		{
			
			//if not, set instance to this
			DontDestroyOnLoad (this); //This makes sure the script is applicable over all scenes and only one gameController is existant
			GameController.instance = this;
		} 
		else if (instance != this)
		{
			
			//Destroy gameManager. There can only be one. If one already exists, then we need to kill this one
			Destroy(this);
		}
	}
	
	public void Start () 
	{
		SetQualityLevel (PlayerPrefs.GetFloat ("qualityLevel", 3));
	}

	/// <summary>
	/// Caches the other singletons, so their Awake must already have run. pops must be set before
	/// any Save, because GetSavePath reads its user id.
	/// </summary>
	public void InitAfterLogin()
	{
		LoadingScreenController.instance.Show ("Loading Checkpoints ...");
		viewController  = ViewController.instance;
		popsInventory = PopsInventory.instance;
		resourceController = ResourceController.instance;
		storyController = StoryController.instance;
		pops = Pops.instance;

		popsInventory.LoadInventory(delegate {

			StoreController.instance.Init();

			// Order matters: stories must exist and saved checkpoints must be loaded before
			// InitNewCheckpoints. Otherwise every story looks unowned and gets a blank checkpoint,
			// and Save writes that over the existing file.
			resourceController.LoadStories();
			LoadCheckPoints();
			InitNewCheckpoints();

		// Swaps in freshly parsed story objects where they differ from the stored ones, keeping
		// history and variables.
		UpdateAllOwnedStories();
			
			storyController.LoadLastCheckpoint();

			// Save ownership
			if (pops.IsLoggedIn()){
				if (!pops.HasRegisteredOwnership())
				{
					Debug.Log("CK2 ownership saved!");
					pops.StorageWrite("owns_blackadder", "true");
					pops.SaveOwnership();
				}
				else Debug.Log("CK2 ownership already exist!");

				Pops.instance.PostTelemetry("logged_in_and_inited");
			}
			else {
				Pops.instance.PostTelemetry("skipped_log_in_and_inited");
			}

			viewController.ChangeView(viewController.viewMenuStart);

			LoadingScreenController.instance.Hide();

            // Start RequestPermissions
            StartCoroutine(RequestPermissions());
		});
	}

	public void InitNewCheckpoints()
	{
		foreach (Story story in resourceController.GetStories()){
			Debug.Log("InitNewCheckpoints() stoty.Name: " + story.Name);
			// Stories already in the table keep their progress. SaveStory repeats this check, so
			// this guard only avoids its log line.
			if (GetCheckPoint(story.Name) == null){
				SaveStory(story);
			}
		}
	}

	private void LoadCheckPoints(){
		string path = GetSavePath();

		// Migration: a logged-in user with no file of their own takes over an existing
		// default-user file. After loading, Save writes it under the user's path and the
		// default-user file is deleted.
		if (Pops.instance.IsLoggedIn() && File.Exists(Application.persistentDataPath + GetSavePathForDefaultUser()) && !File.Exists(Application.persistentDataPath + GetSavePath()))
			path = GetSavePathForDefaultUser();
		if(File.Exists(Application.persistentDataPath + path))
		{
			BinaryFormatter bf = new BinaryFormatter();
			using FileStream file = File.Open(Application.persistentDataPath + path, FileMode.Open);
			GameData tempData = (GameData)bf.Deserialize(file);
			file.Close();

			currentStoryName = tempData.currentStory;
			// The loaded table replaces the in-memory one entirely, including any checkpoints
			// created earlier in this session.
			ownedStories = tempData.ownedStories;
			
			if (path == GetSavePathForDefaultUser())
			{
				Save();
				DeleteSaveForDefaultUser();
			}
		}
	}

	// Save all important things
	public void SaveCheckPoint(Story story, History history, Hashtable variables, StoryStatus status)
	{
		// Marks this story as current, so GetLastCheckPoint returns it after a reload.
		currentStoryName = story.Name;
		// ownedStories
		CheckPoint checkPoint;
		
		if (!ownedStories.ContainsKey(story.Name))
		{
			checkPoint = new CheckPoint();
			ownedStories[story.Name] = checkPoint;
		}
		else
		{
			// Updating the existing object keeps other holders of this CheckPoint reference seeing
			// the new values.
			checkPoint = (CheckPoint)ownedStories[story.Name];
		}

		checkPoint.story = story;
		checkPoint.history = history;
		checkPoint.variables = variables;
		checkPoint.status = status;
		checkPoint.type = story.Type;
		
		Save();
	}

	public void SaveStory(Story story)
	{
		// Never overwrites existing progress; a second call for the same name only logs.
		if (ownedStories.ContainsKey(story.Name)){
			Debug.Log("We already own this story");
			return;
		}
		
		CheckPoint checkPoint = new CheckPoint();
		ownedStories[story.Name] = checkPoint;

		checkPoint.story = story;
		checkPoint.history = new History();
		checkPoint.variables = new Hashtable();
		// A new checkpoint starts with empty history and variables and AVAILABLE status.
		checkPoint.status = StoryStatus.AVAILABLE;
		checkPoint.type = story.Type;
		
		Save();

	}

	public void UpdateAllOwnedStories()
	{
		foreach (Story story in ResourceController.instance.GetStories())
		{
			UpdateOwnedStoryObject(story);
		}
	}

	private void UpdateOwnedStoryObject(Story story)
	{
		if (!ownedStories.ContainsKey(story.Name)){
			Debug.Log("Can't update if we don't own this story");
			return;
		}
		CheckPoint checkPoint = (CheckPoint) ownedStories[story.Name];

		// Check if story object is identical
		if (checkPoint.story.Equals(story))
		{
			Debug.Log("Story already up to date!");
			return;
		}

		// Only the story object is replaced; history, variables and status stay. The file is
		// rewritten only when the stored story differed.
		checkPoint.story = story;

		Save();
	}

	private void DeleteSave()
	{
		File.Delete(Application.persistentDataPath + GetSavePath());
	}

	private void DeleteSaveForDefaultUser()
	{
		File.Delete(Application.persistentDataPath + GetSavePathForDefaultUser());
	}

	private void Save()
	{
		// File.Create truncates any previous contents. The current story name and the full table
		// are written together as one GameData object.
		BinaryFormatter bf = new BinaryFormatter();
		using FileStream file = File.Create(Application.persistentDataPath + GetSavePath());

		GameData data = new GameData();
		data.currentStory = currentStoryName;
		data.ownedStories = ownedStories;

		bf.Serialize(file, data);
		file.Close();
	}

	public bool IsStoryOwned(string storyName)
	{
		return true;
	}

	public List<CheckPoint> GetCheckPoints(StoryType type = StoryType.BIG)
	{
		// Keeps only checkpoints of the given type, BIG by default. Order follows Hashtable
		// enumeration, which is not defined.
		List<CheckPoint> checkPoints = new List<CheckPoint>();
		
		foreach (string storyKey in ownedStories.Keys) {
			CheckPoint checkPoint = (CheckPoint) ownedStories[storyKey];
			
			if (type != checkPoint.type) continue;
			
			checkPoints.Add(checkPoint);
		}

		return checkPoints;
	}

	public CheckPoint GetCheckPoint(string storyName)
	{
		if (ownedStories.ContainsKey(storyName))
		{
			return (CheckPoint)ownedStories[storyName];
		}
		return null;
	}

	public CheckPoint GetLastCheckPoint()
	{
		if (ownedStories.ContainsKey(currentStoryName))
		{
			return (CheckPoint)ownedStories[currentStoryName];
		}
		return null;
	}

	public CheckPoint GetLastBigCheckPoint()
	{
		// Picks the BIG checkpoint with the highest chapter, so chapters 1, 3, 2 give the chapter
		// 3 checkpoint. On a tie the first one enumerated wins, because the comparison is strict.
		CheckPoint result = null;
		
		foreach (string key in ownedStories.Keys) {
			CheckPoint checkPoint = (CheckPoint) ownedStories[key];

			// Ignore small stories
			StoryData storyData = checkPoint.story.data;			
			
			if (checkPoint.type != StoryType.BIG) continue;

			if (result == null)
			{
				result = checkPoint;
			}
			else if (storyData.chapter > result.story.data.chapter) {
				result = checkPoint;
			}
		}

		return result;
	}

	public CheckPoint GetPreviousBigCheckPoint(string storyName)
	{
		// Returns the first BIG checkpoint whose chapter is exactly one less, so chapter 4 gives
		// chapter 3. An unknown name or a gap in chapters gives null.
		if (ownedStories.ContainsKey(storyName))
		{
			CheckPoint cP = (CheckPoint)ownedStories[storyName];
			foreach (string key in ownedStories.Keys) {
				CheckPoint checkPoint = (CheckPoint) ownedStories[key];
				// ignore small stories
				if (checkPoint.type != StoryType.BIG) continue;
				if (checkPoint.story.data.chapter == cP.story.data.chapter - 1)
				{
					return checkPoint;
				}
			}
		}
		return null;
	}

	public CheckPoint GetNextBigCheckPoint(string storyName)
	{
		// Same search as GetPreviousBigCheckPoint, one chapter up: chapter 4 gives chapter 5, or
		// null if none.
		if (ownedStories.ContainsKey(storyName))
		{
			CheckPoint cP = (CheckPoint)ownedStories[storyName];
			foreach (string key in ownedStories.Keys) {
				CheckPoint checkPoint = (CheckPoint) ownedStories[key];
				// ignore small stories
				if (checkPoint.type != StoryType.BIG) continue;
				if (checkPoint.story.data.chapter == cP.story.data.chapter + 1)
				{
					return checkPoint;
				}
			}
		}
		return null;
	}

	public void ResetToChapter(int chapter)
	{
		// Clears progress of BIG stories past the given chapter. ResetToChapter(2) resets chapters
		// 3 and up and keeps 1 and 2; small stories are untouched.
		foreach (string key in ownedStories.Keys) {
			CheckPoint checkPoint = (CheckPoint) ownedStories[key];
			
			// Ignore small stories
			if (checkPoint.type != StoryType.BIG) continue;

			if (checkPoint.story.data.chapter > chapter)
			{
				checkPoint.history = new History();
				checkPoint.variables = new Hashtable();
				checkPoint.status = StoryStatus.AVAILABLE;
			}
		}
		
		Save();
	}

	private string GetSavePath()
	{
		// Example: user id "42" gives "/game_42_80.dat", which callers append to
		// Application.persistentDataPath.
		return(savedDataPath + "_" + pops.GetUserId() + "_" + savedVersion + savedSuffix);
	}

	private string GetSavePathForDefaultUser()
	{
		return(savedDataPath + "_" + Pops.DEFAULT_USER_ID + "_" + savedVersion + savedSuffix);
	}

	#region URLs
	public void OpenSupportUrl()
	{
        Application.OpenURL("http://support.example");
	}

	public void OpenFacebookUrl()
	{
        Application.OpenURL("https://www.facebook.com/examplegame");
	}

	public void OpenTwitterUrl()
	{
        Application.OpenURL("https://twitter.com/examplegame");
	}

	public void OpenForumUrl()
	{
        Application.OpenURL("https://forum.example/forum/index.php?forums/example-game.551");
	}

	public void OpenGoogleUrl()
	{
        Application.OpenURL("http://support.example");
	}
	#endregion

	public void SetQualityLevel(float qualityLevel) {
		qualitySlider.value = qualityLevel;
		// The float is truncated to an int level, so 3.7 selects level 3. Passing false skips
		// applying expensive changes.
		QualitySettings.SetQualityLevel((int)qualityLevel, false);
		PlayerPrefs.SetFloat ("qualityLevel", qualityLevel);
		PlayerPrefs.Save ();
	}

	public string GetInstallId()
	{
		// A new GUID is generated on each call, but it is stored only the first time, so later
		// calls return the stored id.
		string installId = PlayerPrefs.GetString("installId", System.Guid.NewGuid().ToString());
		if (!PlayerPrefs.HasKey("installId")) {
			PlayerPrefs.SetString("installId", installId);
		}
		return installId;
	}

    /// <summary>
    /// Method for request Permissions
    /// </summary>
    /// <returns>IEnumerator</returns>
    IEnumerator RequestPermissions() {
        // Waits two seconds, then asks for contacts, then storage. Push-notification setup runs
        // last, inside the innermost callback.
        yield return new WaitForSeconds(2f);
        RequestContacts(delegate(){
            RequestStorage(delegate(){
                Upsight.init();
                Upsight.registerForPushNotifications();
            });
        });
    }

    private void RequestContacts(UnityEngine.Events.UnityAction callback){
        // The chain continues in every case: callback runs directly if already permitted or
        // granted, and on denial it is handed to the dialog for both of its actions.
        if (!UniAndroidPermission.IsPermitted (AndroidPermission.GET_ACCOUNTS)){
            UniAndroidPermission.RequestPremission (AndroidPermission.GET_ACCOUNTS, ()=>{
                callback();
            }, ()=>{
                ModalController.instance.CreateDialog("Request failed", "Contacts are needed for push notifications to work.", "close", callback, callback);
            });
        }
        else {
            callback();
        }
    }

    private void RequestStorage(UnityEngine.Events.UnityAction callback){
        if (!UniAndroidPermission.IsPermitted (AndroidPermission.WRITE_EXTERNAL_STORAGE)){
            UniAndroidPermission.RequestPremission (AndroidPermission.WRITE_EXTERNAL_STORAGE, ()=>{
                callback();
            }, ()=>{
                ModalController.instance.CreateDialog("Request failed", "Access to media files and storage is required for ebooks and save checkpoints to work.", "close", callback, callback);
            });
        }
        else {
            callback();
        }
    }
}
