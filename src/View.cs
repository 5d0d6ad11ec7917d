using System.Collections;
using UnityEngine;

/// <summary>
/// Base of every view that ViewController switches between.
/// </summary>
public abstract class View : MonoBehaviour
{
	public AnimationClip animationEnter;
	public AnimationClip animationExit;

	public abstract void Enter();

	public abstract void Exit();

	public abstract void SetActive(bool value);

	/// <summary>
	/// Waits for the animation (a frame when there is none), then hides the view when asked,
	/// through its own SetActive.
	/// </summary>
	public IEnumerator WaitForAnimation(AnimationClip animation, bool deactivate)
	{
		if (animation != null)
			yield return new WaitForSeconds(animation.length);
		else
			yield return null;

		if (deactivate)
			SetActive(false);
	}
}
