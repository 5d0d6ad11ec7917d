/*
 * Defines serializable data holders for reading state. Page pairs two indices, and History
 * collects string lists, links, index counters, font settings, pages and dice rolls, with a
 * ToString that prints its indices and link names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using OrbCreationExtensions;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

[Serializable]
public class Page
{
    public int arrayIndex;
    public int stringIndex;

    /// <summary>
    /// A public parameterless constructor lets serializers such as XmlSerializer create the object
    /// before filling its fields.
    /// </summary>
    public Page(){}
    
    public Page(int arrayIndex, int stringIndex)
    {
        this.arrayIndex = arrayIndex;
        this.stringIndex = stringIndex;
    }
}

[Serializable]
public class History
{
    /// <summary>
    /// Field initializers give a new History empty, non-null collections and an empty fontFamily.
    /// </summary>
    public List<string> oldStringArray = new List<string>();
    public List<string> stringArray = new List<string>();
    public List<PassageLink> passageLinks = new List<PassageLink>();

    public int arrayOverIndex;
    public int stringOverIndex;

    public int highestArrayOverIndex;
    public int highestStringOverIndex;

    public PassageTextResult ptr;
    public string fontFamily = string.Empty;

    // Pages
    public List<Page> pages = new List<Page>();
    public int revealedPage;
    public int revealedIndex;

    public float fontSize;
    public int currentPage;

    public Hashtable diceRolls = new Hashtable();
    
    public string ToString()
    {
        string value = "# History #";
        value += "\narrayOverIndex: " + arrayOverIndex;
        value += "\nstringOverIndex: " + stringOverIndex;
        value += "\nhighestArrayOverIndex: " + highestArrayOverIndex;
        value += "\nhighestStringOverIndex: " + highestStringOverIndex;
        value += "\nPassageLinks:";
        // One line per link name follows the header; with no links the string ends at
        // "PassageLinks:".
        foreach (var link in passageLinks)
        {
            value += "\n" + link.Name;
        }

        return value;
    }
}
