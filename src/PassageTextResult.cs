using System;

/// <summary>
/// The passage text as parsed so far and the index the next parse resumes from.
/// </summary>
[Serializable]
public struct PassageTextResult
{
	public string text;
	public int endIndex;
}
