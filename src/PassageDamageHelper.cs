/*
 * Groups the icon, texts, variable name, amount and cutout effect of one damage entry shown with a
 * passage.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PassageDamageHelper : MonoBehaviour
{
	public Image icon;
	public TextMeshProUGUI damageTypeText;
	public TextMeshProUGUI damageValueText;
	public string damageVariable = string.Empty;
	public int damageValue = 0;
	public CutoutEffect cutoutEffect;
}
