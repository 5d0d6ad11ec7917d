/*
 * Rebuilds a list of story relations each time the view is entered. It reads the story variables,
 * destroys the rows from the last build and adds a retinue summary row. After that it adds one bar
 * for each sighted relation, with its status entries in a drop-down. Each bar shows the current
 * relation value next to the value before the last sighted change, using RelationController for
 * the numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ViewRelations : View {

	public GameObject retinuePrefab;
	public GameObject relationPrefab;
	public GameObject relationContainer;

	private Hashtable currentVariables;

	/// <summary>
	/// Rows made by the last Render, kept so the next Render can destroy them first.
	/// </summary>
	private List<GameObject> children = new List<GameObject>();

	// Use this for initialization
	void Start () {
		
	}

	public override void Enter ()
	{
		SetActive(true);
		StartCoroutine(WaitForAnimation(animationEnter, false));
		Render();
	}

	public void Render(){
		currentVariables = StoryController.instance.GetCurrentVariables();
		

		//Clear

		foreach(var child in children){
			Destroy(child);
		}

		children.Clear();

		//Retinue
		var retinueChild = Instantiate(retinuePrefab);
		retinueChild.transform.SetParent(relationContainer.transform, false);
		var retinueHelper = retinueChild.GetComponent<RetinueBarHelper>();
		// The retinue row is added before any relation, so it is always first in the container.
		children.Add(retinueChild);

		var retinueData = currentVariables.GetHashtable("$retinue"); 
		retinueHelper.strengthText.text = "You have <#4422CC>" + retinueData.GetInt("bows") + "</color> bowmen and <#4422CC>" + retinueData.GetInt("spears") + "</color> spearmen with <#4422CC>" + ConvertMorale(retinueData.GetInt("morale")) + "</color> morale";

		//Relations

		foreach(string key in currentVariables.Keys){

			//Relations only
			if(key.Contains("$relation") && key.Split('_').Length == 2){ // 2 because we dont want to display variables or status as relations.

				var relationData = currentVariables.GetHashtable(key);

				// Relations not yet sighted get no bar at all.
				if(!relationData.GetBool("sighted")) continue;
				var child = Instantiate(relationPrefab);
				child.transform.SetParent(relationContainer.transform, false);
				var helper = child.GetComponent<RelationBarHelper>();

				helper.full_name.text = relationData.GetString("name", "No name");
				helper.short_description.text = relationData.GetString("description", "No description");

				var portrait = ResourceController.instance.LoadSprite(relationData.GetString("icon"));
				helper.image.sprite = portrait;

				var relationValue = RelationController.instance.GetRelation(key);
				// The value before the last sighted change. It is higher when the relation dropped.
				var sightedRelationValue = relationValue - RelationController.instance.GetSightedRelation(key);

				// The shorter bar is drawn in barFill and the longer one in sightedFill, with the
				// colour marking a rise or a drop. Example: value 6 with sighted change 2 gives 4,
				// so barFill is 4/max and sightedFill is 6/max, in the positive colour.
				if(sightedRelationValue < relationValue){
					
					helper.barFill.fillAmount = (float)sightedRelationValue / RelationController.instance.maxRelation;
					helper.sightedFill.fillAmount = (float)relationValue / RelationController.instance.maxRelation;
					helper.sightedFill.color = helper.sightedColorPositive;
				
				}else{
					
					helper.barFill.fillAmount = (float)relationValue / RelationController.instance.maxRelation;
					helper.sightedFill.fillAmount = (float)sightedRelationValue / RelationController.instance.maxRelation;
					helper.sightedFill.color = helper.sightedColorNegative;
				}


				children.Add(child);

				// Example: for key "$relation_x" this reads "$relation_x_status". That key splits
				// into three parts, so the loop above never draws it as a bar.
				var statusHash = currentVariables.GetHashtable(key + "_status");

				if(statusHash.Keys.Count > 0){
					foreach (string status in statusHash.Keys){
						
						var divider = Instantiate(helper.dividerPrefab);
						divider.transform.SetParent(helper.dropDown.transform, false);
						
						var eventChild = Instantiate(helper.eventPrefab);
						eventChild.transform.SetParent(helper.dropDown.transform, false);
						var eventHelper = eventChild.GetComponent<RelationBarStatusHelper>();
						
						// Each status key is used both as the icon sprite name and as the lookup
						// key for its description.
						var iconSprite = ResourceController.instance.LoadSprite(status);
						eventHelper.icon.sprite = iconSprite;
						eventHelper.description.text = statusHash.GetString(status);
					}

					// Adds one closing divider after the last entry, so every entry sits between
					// two dividers.
					var lastDivider = Instantiate(helper.dividerPrefab);
					lastDivider.transform.SetParent(helper.dropDown.transform, false);
				}


			}
		}
	}

	public override void Exit ()
	{
		StartCoroutine(WaitForAnimation(animationExit, true));
	}

	public string ConvertMorale(int value){
		
		// Bands: below 5 is Disastrous, 5–9 Poor, 10–14 Good, 15–17 Excellent, and 18 or more
		// Divine. Example: 12 gives "Good", and any negative value gives "Disastrous".
		if(value < 5) return "Disastrous";

		if(value < 10) return "Poor";

		if(value < 15) return "Good";

		if(value < 18) return "Excellent";

		return "Divine";
	}

	public override void SetActive (bool value)
	{
		gameObject.SetActive (value);
	}
}
