/*
 * Groups a skill entry's icon, text, variable name, change amount and cutout effect.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class PassageSkillHelper : MonoBehaviour
{
	public Image icon;
	public TextMeshProUGUI skillUpText;
	public string skillVariable;
	public int skillValue = 0;
	public CutoutEffect cutoutEffect;
}
