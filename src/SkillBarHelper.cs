/*
 * Holds a skill bar's texts, images and sighted colours. Its toggle flips only the drop-down and
 * leaves any LayoutElement alone.
 */
using UnityEngine;
using UnityEngine.UI;

public class SkillBarHelper : MonoBehaviour
{
	public Text full_name, short_description;
	public Image image, barFill, sightedFill;
	public Button dropDownButton;
	public GameObject dropDown;
	public Text description;
	public Color sightedColorPositive;
	public Color sightedColorNegative;

	public void ToggleDropDown()
	{
		dropDown.SetActive(!dropDown.activeSelf);
	}
}
