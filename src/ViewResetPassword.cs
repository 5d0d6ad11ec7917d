/*
 * Shows a form that asks the server to send password-reset instructions to an email. Enter
 * attaches the button and end-of-edit listeners and Exit removes them. Whether the request
 * succeeds or fails, a dialog appears and every way out of it goes back to the login view.
 */
using UnityEngine;
using UnityEngine.UI;

public class ViewResetPassword : View {

	public InputField email;
	public Button button;


	public override void Enter ()
	{
		button.onClick.AddListener(OnClickResetPassword);
		email.onEndEdit.AddListener(OnEndEdit);
		
		SetInteractable(true);
		SetActive(true);
		StartCoroutine(WaitForAnimation(animationEnter, false));

		Render();
	}

	public void Render(){}

	public override void Exit ()
	{
		button.onClick.RemoveListener(OnClickResetPassword);
		email.onEndEdit.RemoveListener(OnEndEdit);

		StartCoroutine(WaitForAnimation(animationExit, true));
	}


	public override void SetActive (bool value)
	{
		gameObject.SetActive (value);
	}

	void OnClickResetPassword(){
		
		// The form stays locked after the request, and the next Enter unlocks it again.
		SetInteractable(false);
		Pops.instance.PostTelemetry("reset_password_clicked");
		Pops.instance.ResetPassword(email.text, response => {
			
			Pops.instance.PostTelemetry("reset_password_successful");

			ModalController.instance.CreateDialog("Email Sent", "Reset instructions has been sent to your email.", "ok", delegate {
				GotoLogin();
			},delegate {
				GotoLogin();
			});
		}, response => {

			Pops.instance.PostTelemetry("reset_password_failed");

			ModalController.instance.CreateDialog("Oooops", "Something went wrong...", "ok", delegate {
				GotoLogin();
			},delegate {
				GotoLogin();
			});

		});

		
	}

	void GotoLogin(){

		ViewController.instance.ChangeView(ViewController.instance.viewLogin);
	}

	void SetInteractable(bool value){
		email.interactable = value;
		button.interactable = value;
	}

	/// <summary>
	/// Unity raises onEndEdit when editing ends, including on focus loss. An empty field takes the
	/// focus back, and any text sends the form as if the button were clicked.
	/// </summary>
	void OnEndEdit(string value){

		if(string.IsNullOrEmpty(email.text)){
			email.Select();
		}else{
			button.onClick.Invoke();
		}
	}
}
