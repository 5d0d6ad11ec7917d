/*
 * Groups a story list entry's button, images, lock icon, text and AdjustImageSize component.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class StoryListItemHelper : MonoBehaviour
{
	public Button button;
	public Image image;
	public Image lockImage;
	public TextMeshProUGUI text;
	public AdjustImageSize adjustImageSize;
}
