/*
 * Holds one story passage's id, name, tags and text. These come either from the constructor or
 * from ParseTwine, which reads a hashtable of Twine passage attributes, and the properties only
 * read them afterwards.
 */
using System.Collections;
using UnityEngine;
using OrbCreationExtensions;

[System.Serializable]
public class Passage
{
	public Passage()
	{

	}

	public Passage(int pid, string name, string tags, string text)
	{
		this.pid = pid;
		this.name = name;
		this.tags = tags;
		this.text = text;
	}

	public void ParseTwine(Hashtable passageObj)
	{
		// A non-numeric "pid" string makes Convert.ToInt32 throw a FormatException.
		this.pid = System.Convert.ToInt32(passageObj.GetString("pid"));
		this.name = passageObj.GetString("name");
		this.tags = passageObj.GetString("tags");
		this.text = passageObj.GetString("tw-passagedata");
	}

	private int pid;
	private string name;
	private string tags;
	private string text;

	public int PID
	{
		get { return this.pid; }
	}

	public string Name
	{
		get { return this.name; }
	}

	public string Tags
	{
		get { return this.tags; }
	}

	public string Text
	{
		get { return this.text; }
	}
}
