/*
 * Holds one relation bar's widgets and toggles its drop-down.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RelationBarHelper : MonoBehaviour
{
	public TextMeshProUGUI full_name;
	public TextMeshProUGUI short_description;
	public Image image;
	public Image barFill;
	public Image sightedFill;
	public Button dropDownButton;
	public GameObject dropDown;
	public GameObject eventPrefab;
	public GameObject dividerPrefab;
	public Color sightedColorPositive;
	public Color sightedColorNegative;

	public void ToggleDropDown()
	{
		// An optional LayoutElement is flipped together with the drop-down, so its size rules
		// apply in only one of the two states.
		LayoutElement le = gameObject.GetComponent<LayoutElement>();

		if (le != null)
			le.enabled = !le.enabled;

		dropDown.SetActive(!dropDown.activeSelf);
	}
}
