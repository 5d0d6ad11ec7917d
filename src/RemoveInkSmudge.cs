/*
 * Once RemoveSmudge is called, fades this object's Image alpha each frame until it reaches 0.3.
 */
using UnityEngine;
using UnityEngine.UI;

public class RemoveInkSmudge : MonoBehaviour
{
	private Image smudge;
	private bool removeSmudge;
	private bool smudgeRemoved;

	void Start()
	{
		smudge = gameObject.GetComponent<Image>();
	}

	public void RemoveSmudge()
	{
		if (removeSmudge)
			return;

		removeSmudge = true;
		Debug.Log("smudge removed!");
	}

	// Update is called once per frame
	void Update()
	{

		if (removeSmudge && !smudgeRemoved)
		{
			Debug.Log("removing smudge!");

			Color imgalpha = smudge.color;
			// At 0.5 per second, a fully opaque smudge takes about 1.4 seconds to reach 0.3.
			imgalpha.a -= 0.5f * Time.deltaTime;
			smudge.color = imgalpha;

			smudgeRemoved = imgalpha.a <= 0.3f;
		}
	}
}
