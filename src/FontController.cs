using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Font controller.
/// </summary>
public class FontController : MonoBehaviour 
{
	public static FontController instance = null;

	public Slider fontSizeSlider;
	public Dropdown fontTypeDropdown;

	public TMP_FontAsset font;
	public List<TMP_FontAsset> fonts;

	/// <summary>
	/// The slider value is a 0 to 1 fraction scaled into this range. The stored preference is that
	/// fraction, not a point size.
	/// </summary>
	public float maxFontSize = 60;
	public float minFontSize = 34;
	public float fontSize = 36;

	//Awake is always called before any Start functions
	private void Awake ()
	{
		//Check if instance already exists
		if (instance == null) 
		{
			//if not, set instance to this
			DontDestroyOnLoad (this); //This makes sure the script is applicable over all scenes and only one gameController is existant
			FontController.instance = this;
		} 
		else if (instance != this)
		{
			//Destroy gameManager. There can only be one. If one already exists, then we need to kill this one
			Destroy(this);
		}
	}
	
	private void Start()
	{
		int fontType = PlayerPrefs.GetInt("fontType", 0);
		fontTypeDropdown.value = fontType;
		OnChangeFontFamily(fontType);

		// The 0.6 default is a slider fraction. It yields size 49 with the 34 to 60 range.
		float fontSize = PlayerPrefs.GetFloat("fontSize", 0.6f);
		fontSizeSlider.value = fontSize;
		OnChangeFontSize(fontSize);
	}

	public void OnChangeFontSize(float value)
	{
		// Worked example: value 0.6 gives 34 + 26 * 0.6 = 49.6, floored to 49. Value 0 gives 34
		// and value 1 gives 60.
		this.fontSize = Mathf.Floor(minFontSize + (maxFontSize - minFontSize) * value);
		PlayerPrefs.SetFloat("fontSize", value);
		PlayerPrefs.Save();
	}

	public void OnChangeFontFamily(int value)
	{
		// The value must index into fonts. A stored index past the end of the list throws here on
		// Start.
		this.font = fonts[value];
		PlayerPrefs.SetInt("fontType", value);
		PlayerPrefs.Save();
	}
}
