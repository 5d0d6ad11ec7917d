using UnityEngine;
using System;
using System.Collections;
using UnityEngine.UI;
using TMPro;

public class LoadingScreenController : MonoBehaviour
{
	public static LoadingScreenController instance = null;
	public Image spinner;
	public GameObject loadingScreen;
	public TextMeshProUGUI titleText;

	private CanvasGroup canvasGroup;
	private Coroutine spinRoutine;
	private Coroutine fadeRoutine;

	//Awake is always called before any Start functions
	void Awake()
	{		
		//Check if instance already exists
		if (instance == null) 
		{
			//if not, set instance to this
			DontDestroyOnLoad(this); //This makes sure the script is applicable over all scenes and only one gameController is existant
			LoadingScreenController.instance = this;
		} 
		else if (instance != this)
		{
			//Destroy gameManager. There can only be one. If one already exists, then we need to kill this one
			Destroy(this);
		}
	}
	
	void Start()
	{
		// Show depends on canvasGroup, so it must not run before Start.
		canvasGroup = loadingScreen.GetComponent<CanvasGroup>();
		loadingScreen.SetActive(false);
	}

	/// <summary>
	/// Any pending fade is cancelled so a Show right after Hide stays visible. The spinner
	/// coroutine is started only once.
	/// </summary>
	public void Show(String title = "Loading..."){
		if (spinRoutine == null) spinRoutine = StartCoroutine(Spin());
		if (fadeRoutine != null) { StopCoroutine(fadeRoutine); fadeRoutine = null; }
		loadingScreen.SetActive(true);
		canvasGroup.alpha = 1;
		this.titleText.text = title;
	}

	public void Hide(){
		if (spinRoutine != null) { StopCoroutine(spinRoutine); spinRoutine = null; }
		if (fadeRoutine != null) StopCoroutine(fadeRoutine);
		fadeRoutine = StartCoroutine(FadeOut());
	}

	/// <summary>
	/// Alpha drops by 0.05 per step, about 20 steps from 1. The tiny wait makes each step roughly
	/// one frame.
	/// </summary>
	IEnumerator FadeOut(){
		while(true){
			canvasGroup.alpha -= 0.05f;
			if( canvasGroup.alpha <= 0 ){
				loadingScreen.SetActive(false);
				break;
			}
			yield return new WaitForSeconds(0.00001f);
		}
	}

	IEnumerator Spin(){
		while(true){
			spinner.rectTransform.Rotate(new Vector3(0,0,-2));
			yield return new WaitForSeconds(0.01f);
		}
	}
}
