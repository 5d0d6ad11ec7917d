/// <summary>
/// Story kinds: big, small, or EPUB.
/// </summary>
public enum StoryType
{
	BIG,
	SMALL,
	EPUB
}
