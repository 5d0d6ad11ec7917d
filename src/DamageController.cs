/*
 * Tracks plane part health as story variables plus a temporary damage layer kept in a Hashtable.
 * GetHealth reads the stored value through the StoryController singleton, adds any temporary
 * damage under the same key and clamps the sum to 0..maxHp. AddTempDamage, RemoveTempDamage and
 * ResetTempDamage change only the temporary layer and never the story variables.
 */
using System.Collections;
using System.Collections.Generic;
using OrbCreationExtensions;
using UnityEngine;

public class DamageController : MonoBehaviour
{
    public const string dmgPrefix = "$planehp";
    
    public const string dmgPrefixLeftWing = "leftwing";
    public const string dmgPrefixRightWing = "rightwing";
    public const string dmgPrefixEngine = "engine";
    public const string dmgPrefixTail = "tail";
    public const string dmgPrefixCockpit = "cockpit";
   

    public static DamageController instance;
    private static Dictionary<string, int> partIndices;
    public int maxHp = 5;
    
    
    
    private System.Collections.Hashtable tempVars = new Hashtable();

    private void Awake()
    {
        if (instance == null)
        {
            DontDestroyOnLoad(this);
            instance = this;
        }
        else if (instance != this)
        {
            Destroy(this);
        }
    }

    public int GetHealth(string dmgVariable)
    {
        var variables = StoryController.instance.GetCurrentVariables();

        // maxHp is re-read from the story on every call, with 5 passed as the fallback, so the
        // public field only holds the last value read.
        maxHp = variables.GetInt("$plane_max_hp", 5);
        
        // Example: stored 4, temp damage +3 and max 5 give 7, which is clamped to 5; temp damage
        // -6 gives -2, which is clamped to 0.
        var hp = variables.GetInt(dmgVariable) + GetTempDamage(dmgVariable);

        if (hp < 0)
        {
            hp = 0;
        }
        else if (hp > maxHp)
        {
            hp = maxHp;
        }

        return hp;
    }

    public int GetTempDamage(string dmgVariable)
    {
        return tempVars.GetInt(dmgVariable, 0);
    }

    public static string GetPartName(string damageVariable)
    {
        switch (damageVariable)
        {
            case dmgPrefixLeftWing:
                return "Left Wing";
            case dmgPrefixRightWing:
                return "Right Wing";
            case dmgPrefixEngine:
                return "Engine";
            case dmgPrefixCockpit:
                return "Cockpit";
            case dmgPrefixTail:
                return "Tail";
        }

        // Any name that matches none of the five part constants falls through to "Tail", the same
        // result as dmgPrefixTail.
        return "Tail";
    }

    public void ResetTempDamage()
    {
        tempVars.Clear();
    }

    public void AddTempDamage(string damageVariable, int damageValue)
    {
        if (tempVars.ContainsKey(damageVariable))
        {
            var currentDamageValue = tempVars.GetInt(damageVariable);
            tempVars[damageVariable] = currentDamageValue + damageValue;
        }
        else
        {
            tempVars.Add(damageVariable, damageValue);
        }
    }

    public void RemoveTempDamage(string damageVariable, int damageValue)
    {
        // Unlike AddTempDamage, this records nothing for a key that has no temporary entry yet.
        if (tempVars.ContainsKey(damageVariable))
        {
            var currentDamageValue = tempVars.GetInt(damageVariable);
            tempVars[damageVariable] = currentDamageValue - damageValue;
        }
    }
}
