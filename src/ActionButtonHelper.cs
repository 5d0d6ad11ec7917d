/*
 * Drives a button's show/hide animation through the Animator's "show" bool. It keeps a local
 * visible flag in step with it, so repeated Show or Hide calls do nothing.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(Button))]
public class ActionButtonHelper : MonoBehaviour
{
	private bool visible;

	// Use this for initialization
	void Start()
	{

	}

	private void OnEnable()
	{
		// Re-enabling after a Show resets the button to hidden. On first enable, visible is still
		// false, so the Animator is left as it is.
		Hide();
	}

	public void Hide()
	{
		if (!visible)
			return;

		gameObject.GetComponent<Animator>().SetBool("show", false);
		visible = false;
	}

	public void Show()
	{
		if (visible)
			return;

		gameObject.GetComponent<Animator>().SetBool("show", true);
		visible = true;
	}

	public void Toggle()
	{
		if (visible)
			gameObject.GetComponent<Animator>().SetBool("show", false);
		else
			gameObject.GetComponent<Animator>().SetBool("show", true);

		visible = !visible;
	}

	public bool IsActive()
	{
		return GetComponent<Button>().IsActive() && visible;
	}
}
