/*
 * Serializable snapshot of one story's progress: story, type, history, variables and status. Its
 * ToString hides, rather than overrides, Object.ToString.
 */
using System;
using System.Collections;

[Serializable]
public class CheckPoint
{
	public StoryType type;
	public Story story;
	public History history;
	public Hashtable variables;
	public StoryStatus status;

	public new string ToString()
	{
		string result = "# Story Checkpoint #";
		result = result + "\nName: " + story.Name;
		result = result + "\nType: " + story.Type.ToString();
		result = result + "\nStatus: " + status.ToString();
		result = result + "\n" + history.ToString();
		return result;
	}
}
