/*
 * Keeps one object that survives scene loads and tracks temporary changes to story variables on
 * top of the values StoryController holds. AddTempTrait adds to a per-variable temporary amount.
 * RemoveTempTrait takes part of that amount back out and adds the same amount to a separate
 * sighted tally. GetTrait reports the story value minus the temporary part, and ResetTempTrait
 * clears both tallies together.
 */
using System.Collections;
using UnityEngine;
using OrbCreationExtensions;

public class TraitController : MonoBehaviour
{
    public const string traitPrefix = "$trait";
    public static TraitController instance;

    // define the trait limits here:
    public int maxTrait = 3;

    private Hashtable tempVars = new Hashtable();
    private Hashtable sightedVars = new Hashtable();

    private void Awake()
    {
        // the singleton   
        if (instance == null)
        {
            // if there isn't an instance already create this instance and mark for DontDestroyOnLoad
            DontDestroyOnLoad(this);
            instance = this;
        }
        else if (instance != this)
        {
            // if exists and another version (this) tries to Awake() destroy it, enforce singleton
            Destroy(this);
        }
    }

    // base value without temp value
    public int GetTrait(string variable)
    {
        Hashtable currentVariables = StoryController.instance.GetCurrentVariables();
        // The temporary amount is subtracted from the stored story value, so a stored 5 with a
        // temporary 2 yields 3.
        int result = currentVariables.GetInt(variable) - GetTempTrait(variable);
        return result;
    }

    public int GetTempTrait(string variable)
    {
        return tempVars.GetInt(variable, 0);
    }

    public int GetSightedTrait(string variable)
    {
        return sightedVars.GetInt(variable, 0);
    }

    public void ResetTempTrait()
    {
        tempVars.Clear();
        sightedVars.Clear();
    }

    public void AddTempTrait(string variable, int value)
    {
        if (tempVars.ContainsKey(variable))
        {
            int tempValue = tempVars.GetInt(variable);
            tempVars[variable] = tempValue + value;
        }
        else
        {
            tempVars.Add(variable, value);
        }
    }

    public void RemoveTempTrait(string variable, int value)
    {
        // Removal only applies to a variable that was added before; otherwise neither the
        // temporary nor the sighted tally changes.
        if (tempVars.ContainsKey(variable))
        {
            int tempValue = tempVars.GetInt(variable);
            // There is no clamping, so removing more than was added leaves a negative temporary
            // value.
            tempVars[variable] = tempValue - value;
            // add to sight value
            if (sightedVars.ContainsKey(variable))
            {
                int sightedValue = sightedVars.GetInt(variable);
                sightedVars[variable] = sightedValue + value;
            }
            else
            {
                sightedVars.Add(variable, value);
            }
        }
    }
}
