using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using P31RestKit;
using OrbCreationExtensions;

/// <summary>
/// Debug-style list of every story variable as "key: value".
/// </summary>
public class ViewInventory : View {

    public GameObject itemPrefab;
    public GameObject inventoryContainer;

    private List<GameObject> items = new List<GameObject>();

    public override void Enter() {
        // Rendered before activation so the list is filled when the enter animation starts.
        this.Render();
        this.SetActive(true);

        // Start the AnimationCoroutine to wait for the enter animation to finish
        StartCoroutine(this.WaitForAnimation(this.animationEnter, false));
    }

    public void Render() {

        // destroy children
        foreach (GameObject item in this.items) {
            GameObject.Destroy(item);
        }
        this.items.Clear();

        Hashtable variables = StoryController.instance.GetCurrentVariables();

        // Hashtable order is unspecified, so lines may appear in any order.
        foreach (string key in variables.Keys) {
            GameObject gameObject = GameObject.Instantiate(this.itemPrefab);
            gameObject.GetComponent<Text>().text = key + ": " + variables.GetValue(key);
            gameObject.transform.SetParent(this.inventoryContainer.transform, false);
            this.items.Add(gameObject);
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
