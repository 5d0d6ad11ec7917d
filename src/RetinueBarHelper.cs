/*
 * Holds the retinue bar's strength and morale texts and toggles its drop-down, flipping any
 * LayoutElement on the bar alongside it.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RetinueBarHelper : MonoBehaviour
{
	public TextMeshProUGUI strengthText;
	public TextMeshProUGUI moraleText;

	public Button dropDownButton;
	public GameObject dropDown;

	public void ToggleDropDown()
	{
		LayoutElement le = gameObject.GetComponent<LayoutElement>();

		if (le != null)
			le.enabled = !le.enabled;

		dropDown.SetActive(!dropDown.activeSelf);
	}
}
