using MyExtensions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps a list item's image as wide as its target, with the sprite's proportions.
/// </summary>
public class AdjustImageSize : MonoBehaviour
{
	public Image image;
	private RectTransform target;

	public void SetTarget(GameObject target)
	{
		this.target = target.GetComponent<RectTransform>();
	}

	// The sprite is set after SetTarget, so the size follows it each frame.
	void LateUpdate()
	{
		if (target == null || image.sprite == null || image.sprite.rect.width <= 0)
			return;

		float width = target.GetWidth();
		image.rectTransform.sizeDelta = new Vector2(width, width * image.sprite.rect.height / image.sprite.rect.width);
	}
}
