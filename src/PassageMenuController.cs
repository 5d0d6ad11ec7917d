using UnityEngine;

[RequireComponent (typeof (Animator))]
public class PassageMenuController : MonoBehaviour 
{
    public static PassageMenuController instance;
    
    /// <summary>
    /// Starts false, so the Hide in OnEnable fires no trigger on the first enable.
    /// </summary>
    private bool visible;

	void Awake ()
	{
		//Check if instance already exists
		if (instance == null) 
		{
			instance = this;
		} 
		else if (instance != this)
		{
			//Destroy gameManager. There can only be one. If one already exists, then we need to kill this one
			Destroy(this);
		}
	}
	
	void Start () 
	{
	}

    void OnEnable(){
        Hide();
    }

    public void Hide(){
        if( !visible ) {
            return;
        }
        gameObject.GetComponent<Animator>().SetTrigger("hide");
        visible = false;
    }

    public void Show(){
        if( visible ) {
            return;
        }
        gameObject.GetComponent<Animator>().SetTrigger("show");
        visible = true;
    }    

    /// <summary>
    /// Unlike Show and Hide, this always fires a trigger.
    /// </summary>
    public void Toggle(){
        if( visible ) {
            gameObject.GetComponent<Animator>().SetTrigger("hide");            
        }
        else{
            gameObject.GetComponent<Animator>().SetTrigger("show");
        }   
        visible = !visible;
    }

	void Update () 
	{
		
	}
}
