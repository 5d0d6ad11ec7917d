/*
 * Reads a skill value from the current story's variables and subtracts a temporary amount that
 * this class tracks separately. GetSkill reads the stored value through StoryController and takes
 * off the matching entry in tempVars. AddTempSkill raises that entry, and RemoveTempSkill lowers
 * it while adding the same amount to sightedVars. ResetTempSkill clears both tables together.
 * GetSkill needs StoryController.instance to hold a current variable table.
 */
using System.Collections;
using UnityEngine;
using OrbCreationExtensions;

public class SkillController : MonoBehaviour
{
    public static SkillController instance;
    public const string skillPrefix = "$skill";
    public int maxSkill = 20;
    /// <summary>
    /// Maps a skill name to its accumulated temporary amount. Entries are created only by
    /// AddTempSkill.
    /// </summary>
    Hashtable tempVars = new Hashtable();
    /// <summary>
    /// Maps a skill name to the total amount that has gone through RemoveTempSkill.
    /// </summary>
    Hashtable sightedVars = new Hashtable();

    void Awake()
    {
        if (instance == null)
        {
            //If I am the first instance, make me the Singleton
            DontDestroyOnLoad(this);
            instance = this;
        }
        else
        {
            //If a Singleton already exists and you find
            //another reference in scene, destroy it!
            if (this != instance)
                Destroy(this);
        }
    }

    // Get skill points!
    public int GetSkill(string skillVariable)
    {
        Hashtable vars = StoryController.instance.GetCurrentVariables();
        int skill = vars.GetInt(skillVariable);
        // Example: a stored value of 7 with a temp amount of 2 returns 5.
        int total = skill - GetTempSkill(skillVariable);
        return total;
    }

    public int GetTempSkill(string skillVariable)
    {
        return tempVars.GetInt(skillVariable, 0);
    }

    public int GetSightedSkill(string skillVariable)
    {
        return sightedVars.GetInt(skillVariable, 0);
    }

    public void ResetTempSkill()
    {
        tempVars.Clear();
        sightedVars.Clear();
    }

    public void AddTempSkill(string skillVariable, int skillValue)
    {
        if(tempVars.ContainsKey(skillVariable))
        {
            var tempVar = tempVars.GetInt(skillVariable);
            tempVars[skillVariable] = tempVar + skillValue;
        }
        else
        {
            tempVars.Add(skillVariable, skillValue);
        }
    }

    /// <summary>
    /// Does nothing unless the skill already has a temp entry, so an unknown skill leaves both
    /// tables unchanged. No lower bound is applied, so the temp amount can go below zero.
    /// </summary>
    public void RemoveTempSkill(string skillVariable, int skillValue)
    {
        if (tempVars.ContainsKey(skillVariable))
        {
            var tempVar = tempVars.GetInt(skillVariable);
            tempVars[skillVariable] = tempVar - skillValue;

            if (sightedVars.ContainsKey(skillVariable))
            {
                var sightedVar = sightedVars.GetInt(skillVariable);
                sightedVars[skillVariable] = sightedVar + skillValue;
            }
            else
            {
                sightedVars.Add(skillVariable, skillValue);
            }
        }
    }
}
