/*
 * Pairs a relation status icon with its description text.
 */
using UnityEngine;

using UnityEngine.UI;

using TMPro;

public class RelationBarStatusHelper : MonoBehaviour {
	public Image icon;
	public TextMeshProUGUI description;
}
