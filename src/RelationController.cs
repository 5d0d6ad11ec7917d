/*
 * Tracks pending relation changes on top of the relation values stored in the current story's
 * variables. Temporary amounts add up per key, and GetRelation subtracts them from the stored
 * value and clamps the result. RemoveTempRelation flags a relation as sighted in the story
 * variables, lowers its temporary amount and records how much was sighted. ResetTempRelation
 * clears both tables.
 */
using System.Collections;
using UnityEngine;
using OrbCreationExtensions;

public class RelationController : MonoBehaviour
{
	public const string relationPrefix = "$relation";

	public static RelationController instance;

	// Variables
	public int maxRelation = 10;
	
	private Hashtable tempVars = new Hashtable ();
	private Hashtable sightedVars = new Hashtable ();
	
	void Awake ()
	{
		//Check if instance already exists
		if (instance == null) 
		{
			//if not, set instance to this
			DontDestroyOnLoad (this); //This makes sure the script is applicable over all scenes and only one gameController is existant
			RelationController.instance = this;
		} 
		else if (instance != this)
		{
			//Destroy gameManager. There can only be one. If one already exists, then we need to kill this one
			Destroy(this);
		}
	}

	public int GetRelation(string relationKey)
	{
		Hashtable currentVars = StoryController.instance.GetCurrentVariables();		
		
		Hashtable relationVar = currentVars.GetHashtable(relationKey);
		// Example: stored 7 with temporary 3 gives 4. Temporary -5 gives 12, clamped to
		// maxRelation 10. Any negative result becomes 0.
		int value = relationVar.GetInt("value") - GetTempRelation(relationKey);

		if (value < 0)
		{
			value = 0;
		}
		else if (value > maxRelation)
		{
			value = maxRelation;
		}

		return value;
	}

	public int GetTempRelation(string relationKey){
		return tempVars.GetInt(relationKey, 0);
	}

	public int GetSightedRelation(string relationKey){
		return sightedVars.GetInt(relationKey, 0);
	}

	public void ResetTempRelation(){
		tempVars.Clear();
		sightedVars.Clear();
	}

	/// <summary>
	/// Temporary amounts add up: two calls with 2 and 3 leave 5 for that key.
	/// </summary>
	public void AddTempRelation(string relationKey, int relationValue){
		if (tempVars.ContainsKey(relationKey)){
			int oldRelationValue = tempVars.GetInt(relationKey);
			tempVars[relationKey] = oldRelationValue + relationValue;
		} else {
			tempVars.Add(relationKey, relationValue);
		}
	}

	public void RemoveTempRelation(string relationKey, int relationValue){
		Hashtable currentVars = StoryController.instance.GetCurrentVariables();		
		
		Hashtable relationVar = currentVars.GetHashtable(relationKey);
		
		if (relationVar == null)
		{
			throw new UnityEngine.UnassignedReferenceException("The relation " + relationKey + " doesn’t exist!");
		}
		
		relationVar["sighted"] = true;
		
		// Only a key that already has a temporary amount changes here; otherwise the call only
		// sets the sighted flag.
		if (tempVars.ContainsKey(relationKey)){
			int tempRelationValue = tempVars.GetInt(relationKey);
			tempVars[relationKey] = tempRelationValue - relationValue;

			if (sightedVars.ContainsKey(relationKey)) {
				int sightedRelationValue = sightedVars.GetInt(relationKey);
				sightedVars[relationKey] = sightedRelationValue + relationValue;
			} else {
				sightedVars.Add(relationKey, relationValue);
			}
		}
	}
}
