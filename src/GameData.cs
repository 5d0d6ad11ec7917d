/*
 * Serializable container that Save writes and LoadCheckPoints reads back.
 */
using System;
using System.Collections;

[Serializable]
internal class GameData
{
	public string currentStory;
	public Hashtable ownedStories;
}
