/*
 * Shows a rotating headline bar. On enable it requests the feed once, and a coroutine then shows
 * the next entry's title every viewDuration seconds, remembering that entry's url for the news
 * button. A toggle button slides the bar up or down through animator triggers. Listeners and the
 * coroutine are added on enable and removed on disable.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent (typeof (Animator))]
public class NewsFeedController : MonoBehaviour {
    public Text feedText;
    public Button newsButton;
    public Button toggleButton;
    public float viewDuration = 5;
    private Animator animator;
    private int currentIndex = 0;

    private JSONObject currentUrlField;
    private JSONObject entries;

    private bool pulledDown = false;
    private Coroutine updateRoutine;

	// Use this for initialization
	void Start () {
        feedText.text = "News Feed Offline";
        animator = GetComponent<Animator>();
	}

	private void PollNewsFeed(){
        if (Pops.instance == null) return;
        
		Debug.Log("Poll News Feed");

        // The response arrives later. Until then entries stays null and the text keeps its
        // default.
        Pops.instance.LoadNewsFeed(delegate(JSONObject response) {
            entries = response.GetField("entries");
        });
    }

    IEnumerator UpdateNewsFeed() {
		while(true){
            if (entries != null && entries.list.Count > 0){
                feedText.text = entries.list[currentIndex].GetField("title").str;
                currentUrlField = entries.list[currentIndex].GetField("url");
                currentIndex ++;
                // Wraps to the start: with three entries the index goes 0, 1, 2, 0.
                currentIndex = (currentIndex > entries.list.Count - 1 ? 0 : currentIndex);
            }
			yield return new WaitForSeconds(viewDuration);
        }
    }

    private void OnClickNews(){
        if(entries != null) {
            JSONObject field = currentUrlField;
            if ( field == null ) return;
            string url = field.str;
            if ( string.IsNullOrEmpty(url) ) return;
            Application.OpenURL(url);
        }
    }

    private void OnClickToggle(){
        if ( pulledDown ) {
            animator.SetTrigger("up");
        }
        else {
            animator.SetTrigger("down");
        }
        pulledDown = !pulledDown;
    }

    void OnEnable () {
        PollNewsFeed();
        updateRoutine = StartCoroutine(UpdateNewsFeed());
        // Removed again in OnDisable, so enabling the object again does not register the handlers
        // twice.
        toggleButton.onClick.AddListener(OnClickToggle);
        newsButton.onClick.AddListener(OnClickNews);
    }

    void OnDisable () {
        StopCoroutine(updateRoutine);
        toggleButton.onClick.RemoveListener(OnClickToggle);
        newsButton.onClick.RemoveListener(OnClickNews);
    }
}
