/// <summary>
/// The chapter list: the tale list's layout and handlers, for the main story's chapters.
/// </summary>
public class ViewChapters : ViewTales {

	public override void Enter ()
	{
		SetActive(true);
		StartCoroutine(WaitForAnimation(animationEnter, false));

		RenderStories(GameController.instance.GetCheckPoints(StoryType.BIG));
	}
}
