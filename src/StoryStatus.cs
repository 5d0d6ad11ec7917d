/// <summary>
/// Story progress: available, being read, or completed.
/// </summary>
public enum StoryStatus
{
	AVAILABLE,
	READING,
	COMPLETED
}
