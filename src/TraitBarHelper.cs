/*
 * Copies a trait's stored description string into its description text when ShowDescription is
 * called.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TraitBarHelper : MonoBehaviour
{
	public Text name;
	public Image image;
	public TextMeshProUGUI description;
	public string descriptionString;

	public void ShowDescription()
	{
		description.text = descriptionString;
	}
}
