/*
 * Links a passage photo image to its cutout effect.
 */
using UnityEngine;
using UnityEngine.UI;

public class PassagePhotoHelper : MonoBehaviour
{
	public Image photo;
	public CutoutEffect cutoutEffect;
}
