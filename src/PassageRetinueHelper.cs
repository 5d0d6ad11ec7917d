/*
 * Holds a retinue entry's widgets and builds the sentence describing a change to one retinue
 * variable.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PassageRetinueHelper : MonoBehaviour
{
	public Image icon;
	public TextMeshProUGUI retinueUpText;
	public string retinueVariable;
	public int retinueValue = 0;
	public CutoutEffect cutoutEffect;

	public string GetRetinueText(int value, string variable)
	{
		// The sign picks the gained or lost wording, and the count is printed as a magnitude, so
		// -3 spears gives "You lost 3 spearmen."
		if (value > 0)
		{
			value = Mathf.Abs(value);

			if (variable == "morale")
				return "The retinue morale is increasing.";
			else if (variable == "spears")
				return "You gained " + value.ToString() + " spearmen.";
			else if (variable == "bows")
				return "You gained " + value.ToString() + " bowmen.";
		}
		else if (value < 0)
		{
			value = Mathf.Abs(value);

			if (variable == "morale")
				return "The retinue morale is decreasing.";
			else if (variable == "spears")
				return "You lost " + value.ToString() + " spearmen.";
			else if (variable == "bows")
				return "You lost " + value.ToString() + " bowmen.";
		}

		// Reached for a value of zero, or for any variable other than morale, spears or bows.
		return string.Empty;
	}

}
