/*
 * Groups a relation entry's portrait, flavour text, variable name, change amount and cutout
 * effect.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;


public class PassageRelationHelper : MonoBehaviour
{
	public Image portrait;
	public TextMeshProUGUI flavour;
	public string relationVariable;
	public int relationValue = 0;
	public CutoutEffect cutoutEffect;
}
