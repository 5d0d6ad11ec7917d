/*
 * Pins an object's world position and rotation to their values in Start; LateUpdate re-applies
 * them each frame, after Update-time movement such as a scrolling parent.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Specifically for free moving Images/Texts while inserted in a ScrollView.
/// </summary>
public class FreeMovement : MonoBehaviour {
    public Canvas canvas;
    private RectTransform selfRectTransform;
    private Quaternion rotation;
    private Vector3 position;

    void Start() {
        selfRectTransform = gameObject.GetComponent<RectTransform>();
        rotation = selfRectTransform.transform.rotation;
        position = selfRectTransform.transform.position;
    }

	private void LateUpdate()
	{
		selfRectTransform.transform.rotation = rotation;
		selfRectTransform.transform.position = position;
	}
}
