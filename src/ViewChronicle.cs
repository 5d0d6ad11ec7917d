using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized; // OrderedDictionary

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using P31RestKit;
using OrbCreationExtensions;

/// <summary>
/// Lists chronicle entries newest first, each preceded by a divider, with a closing divider at the
/// bottom.
/// </summary>
public class ViewChronicle : View {

    // prefabs
    public GameObject logContainer;
    public GameObject logPrefab;
    public GameObject dividerPrefab;

    private Hashtable currentVariables;

    // list of all children prefabs, so we can destroy them on render
    private List<GameObject> children = new List<GameObject>();

	// Use this for initialization
	void Start () {
        
	}

    // View.Enter() - Called by the ViewController.ChangeView() method
    public override void Enter() {

        this.SetActive(true);

        // Start the AnimationCoroutine to wait for the enter animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationEnter, false));

        // Render the loaded data
        this.Render();
    }

    // Render the loaded data
    public void Render() {

        // Read on every render so entries added since the last visit appear.
        this.currentVariables = StoryController.instance.GetCurrentVariables();

        // destroy children
        foreach (GameObject t in this.children) {
            Destroy(t);
        }
        this.children.Clear();

        // log
        ArrayList chronicle = this.currentVariables.GetArrayList("$chronicle");

        // With no chronicle variable nothing is drawn, not even the closing divider.
        if (chronicle == null) {
            return;
        }

        // Iterates backwards so the newest entry is at the top; with three entries the order is 2,
        // 1, 0.
        for (int i = chronicle.Count - 1; i > -1; i--) {
            // The cast throws if an entry is not a string.
            string str = (string)chronicle[i];

            GameObject divider = GameObject.Instantiate(this.dividerPrefab);
            divider.transform.SetParent(this.logContainer.transform, false);
            this.children.Add(divider);

            GameObject gameObject = GameObject.Instantiate(logPrefab);
            TMPro.TextMeshProUGUI txt = gameObject.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            txt.text = str;

            gameObject.transform.SetParent(this.logContainer.transform, false);
            this.children.Add(gameObject);
        }

        // Every entry has a divider above it, so this one closes the list below the oldest entry;
        // an empty list shows only this divider.
        GameObject lastDivider = GameObject.Instantiate(this.dividerPrefab);
        lastDivider.transform.SetParent(this.logContainer.transform, false);
        this.children.Add(lastDivider);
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
}
