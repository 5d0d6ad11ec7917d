using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using P31RestKit;
using OrbCreationExtensions;

/// <summary>
/// Shows the player's current weapon and one bar per trait, all read from the story variables each
/// time the view is entered.
/// </summary>
public class ViewCharacter : View {

    // componenets
    public Image characterImage;
    public Image weaponImage;
    public TMPro.TextMeshProUGUI weaponText;

    // prefabs
    public GameObject traitPrefab;

    // outlets
    public GameObject traitContainer;
    public TMPro.TextMeshProUGUI traitDescription;

    private Hashtable currentVariables;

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

        // Variables are fetched fresh on every render, so the screen reflects the story state at
        // the moment of entry.
        this.currentVariables = StoryController.instance.GetCurrentVariables();

        // destroy children
        foreach (GameObject t in this.children) {
            Destroy(t);
        }
        this.children.Clear();

        // traits
        List<KeyValuePair<string, int>> traitsSorted = (List<KeyValuePair<string, int>>)this.currentVariables["$traits_sorted"];

        // icon
        Sprite sprite = ResourceController.instance.LoadSprite(this.currentVariables.GetString("$current_weapon"));
        this.weaponImage.sprite = sprite;
        this.weaponText.text = this.currentVariables.GetString("$current_weapon");

        // The weapon is set before this check, so it still shows when the story has no sorted
        // trait list.
        if (traitsSorted == null) {
            return;
        }

        foreach (KeyValuePair<string, int> c in traitsSorted) {
            string trait = c.Key;

            GameObject gameObject = GameObject.Instantiate(this.traitPrefab);
            gameObject.transform.SetParent(this.traitContainer.transform, false);

            TraitBarHelper helper = gameObject.GetComponent<TraitBarHelper>();

            // Display text comes from story variables keyed by the trait name plus a suffix, e.g.
            // "$strength" reads "$strength_name".
            helper.name.text = this.currentVariables.GetString(trait + "_name", "No name");
            helper.description = this.traitDescription;
            helper.descriptionString = this.currentVariables.GetString(trait + "_description", "No description");

            // Icon names drop the "$" prefix, so "$strength" loads "strength_icon".
            Sprite s = ResourceController.instance.LoadSprite(trait.Replace("$", string.Empty) + "_icon");
            helper.image.sprite = s;

            // Tracked so the next Render can destroy it.
            this.children.Add(gameObject);
        }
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
