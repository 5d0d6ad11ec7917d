/*
 * Links a passage's TextMeshPro text to its cutout effect.
 */
using UnityEngine;

using UnityEngine.UI;

using TMPro;

public class PassageTextHelper : MonoBehaviour {
	public CutoutEffect cutoutEffect;
	public TextMeshProUGUI tmp;
}
