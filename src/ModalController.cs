using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// The one dialog panel; each button closes the panel before running its callback. Closing it any
/// other way (Escape, Back) runs the close callback too.
/// </summary>
public class ModalController : MonoBehaviour
{
	public static ModalController instance;

	public GameObject panel;
	public Text title;
	public Text message;
	public Button closeButton;
	public Button confirmButton;
	public Text confirmLabel;

	private UnityAction pendingClose;

	void Awake()
	{
		if (instance == null)
		{
			DontDestroyOnLoad(this);
			instance = this;
		}
		else if (instance != this)
		{
			Destroy(this);
		}
	}

	public void CreateDialog(string title, string text, string confirmLabel, UnityAction onClose, UnityAction onConfirm)
	{
		this.title.text = title;
		this.message.text = text;
		this.confirmLabel.text = confirmLabel;

		pendingClose = onClose;
		closeButton.onClick.RemoveAllListeners();
		closeButton.onClick.AddListener(ClosePanel);
		confirmButton.onClick.RemoveAllListeners();
		confirmButton.onClick.AddListener(() => { pendingClose = null; ClosePanel(); onConfirm(); });

		panel.SetActive(true);
	}

	public bool IsModalActive()
	{
		return panel.activeSelf;
	}

	public void ClosePanel()
	{
		panel.SetActive(false);
		UnityAction onClose = pendingClose;
		pendingClose = null;
		if (onClose != null) onClose();
	}
}
