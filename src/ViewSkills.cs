/*
 * Rebuilds a list of skill bars from the story variables each time the view is entered. Render
 * destroys the previous rows and then adds one bar for each "$skill" key with a single underscore.
 * Each bar gets its name, description and icon from keys built from that skill key. The current
 * and previous levels come from SkillController, and the bar draws both, with a colour showing
 * whether the skill went up or down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ViewSkills : View {


	public GameObject skillPrefab;
	public GameObject skillContainer;

	private Hashtable currentVariables;

	/// <summary>
	/// Rows made by the last Render, destroyed at the start of the next one.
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
		

		foreach(string key in currentVariables.Keys){
			
			//Skills only
			if(key.Contains("$skill") && key.Split('_').Length == 2){ // 2 because we dont want to display variables or status as skills.
				
				var child = Instantiate(skillPrefab);
				child.transform.SetParent(skillContainer.transform, false);
				var helper = child.GetComponent<SkillBarHelper>();

				var skillValue = SkillController.instance.GetSkill(key);
				// The level before the last sighted change. A lower one draws the previous level with a
				// positive overlay; otherwise the overlay shows a loss.
				var sightedSkillValue = skillValue - SkillController.instance.GetSightedSkill(key);

				// Example: level 7 with "$skill_x_name" set to "Archery" shows "7 - Archery".
				helper.full_name.text = skillValue + " - " + currentVariables.GetString(key + "_name", "No name");
				helper.description.text = currentVariables.GetString(key + "_description", "No description");
				
				// The shorter bar goes in barFill and the longer one in sightedFill, each divided
				// by maxSkill.
				if(sightedSkillValue < skillValue){
					
					helper.barFill.fillAmount = (float)sightedSkillValue / SkillController.instance.maxSkill;
					helper.sightedFill.fillAmount = (float)skillValue / SkillController.instance.maxSkill;
					helper.sightedFill.color = helper.sightedColorPositive;
					
				}else{
					
					helper.barFill.fillAmount = (float)skillValue / SkillController.instance.maxSkill;
					helper.sightedFill.fillAmount = (float)sightedSkillValue / SkillController.instance.maxSkill;
					helper.sightedFill.color = helper.sightedColorNegative;
				}
				
				// Example: key "$skill_x" loads the sprite "skill_x_icon".
				var skillSprite = ResourceController.instance.LoadSprite(key.Replace("$", string.Empty) + "_icon");
				helper.image.sprite = skillSprite;

				children.Add(child);

			}
		}
	}
	public override void Exit ()
	{
		StartCoroutine(WaitForAnimation(animationExit, true));
	}
	public override void SetActive (bool value)
	{
		gameObject.SetActive (value);
	}
}
