/*
 * Runs the account sign-up screen: it fills the pickers from inspector text lists, checks the form
 * in a fixed order, then sends a register request and, if that succeeds, logs in with the same
 * credentials. Start builds the options once, while Enter resets the form and attaches the picker
 * and button listeners, which Exit removes again. OnClickRegister stops at the first failed check
 * and shows one message. If the request succeeds, RegisterSuccessful calls Login, and
 * OnSuccessLogin saves the email and hands control to GameController. The controls are switched
 * back on only in the two failure callbacks.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public class ViewRegister : View {
	public InputField emailInput;
	public InputField passwordInput;
	public InputField confirmPasswordInput;
	public Dropdown languageDropdown;
	public Dropdown countryDropdown;
	public Dropdown yearDropdown;
	public Dropdown monthDropdown;
	public Dropdown dayDropdown;
	public Button registerButton;
	public Text errorMessage;

	/// <summary>
	/// Built in Start from the csv fields with a header line added at the front, so index 0 of each
	/// array is a placeholder.
	/// </summary>
	string[] languageCodes;
	string[] languageLocales;
	string[] countryCodes;
	string[] countryLocales;

	[Multiline]
	public string csvLanguageCodes = string.Empty;

	[Multiline]
	public string csvLanguageLocale = string.Empty;

	[Multiline]
	public string csvCountryCodes = string.Empty;

	[Multiline]
	public string csvCountryLocale = string.Empty;

	/// <summary>
	/// Minimum age in years; ValidateBirthDate adds it to the birth date.
	/// </summary>
	public int validAge = 13;

	// Use this for initialization
	void Start () {
		// Example: csvLanguageCodes "en\nfr" gives ["Language","en","fr"]. A trailing newline in
		// the text leaves an empty last entry.
		languageCodes = Regex.Split("Language\n" + csvLanguageCodes, "\n");
		languageLocales = Regex.Split("Language\n" + csvLanguageLocale, "\n");
		countryCodes = Regex.Split("Country\n" + csvCountryCodes, "\n");
		countryLocales = Regex.Split("Country\n" + csvCountryLocale, "\n");

		for(var i = 0; i < languageLocales.Length; i++){
			var value = languageLocales[i];
			// Blank or whitespace-only lines add no option to the picker.
			if(string.IsNullOrEmpty(value.Trim())){
				continue;
			}
			languageDropdown.options.Add(new Dropdown.OptionData(value));
		}

		for(var i = 0; i < countryLocales.Length; i ++){
			var value = countryLocales[i];
			if(string.IsNullOrEmpty(value.Trim())){
				continue;
			}
			countryDropdown.options.Add(new Dropdown.OptionData(value));
		}

		// The loop stops one year before the current year.
		for(var year = 1900; year < DateTime.Today.Year; year ++){
			yearDropdown.options.Add(new Dropdown.OptionData(year.ToString()));
		} 

		for(var month = 1; month <= 12; month ++){
			// Only the month part of this date matters, because "MMMM" prints just the month name
			// in the current culture.
			var date = new DateTime(1983, month, 15);
			monthDropdown.options.Add(new Dropdown.OptionData(date.ToString("MMMM")));
		}

		for(var day = 1; day <= 31; day ++){
			dayDropdown.options.Add(new Dropdown.OptionData(day.ToString()));
		}

		emailInput.onValueChanged.AddListener(OnChangeEmail);
		passwordInput.onValueChanged.AddListener(OnChangePassword);
		confirmPasswordInput.onValueChanged.AddListener(OnChangeConfirmPassword);
	}
	
	// Update is called once per frame
	void Update () {
		
	}

	public override void Enter ()
	{	

		// Every visit starts from an empty form. Index 0 in each picker is its starting choice.
		emailInput.text = string.Empty;
		passwordInput.text = string.Empty;
		confirmPasswordInput.text = string.Empty;

		SetInteractable(true);

		languageDropdown.value = 0;
		countryDropdown.value = 0;
		yearDropdown.value = 0;
		monthDropdown.value = 0;
		dayDropdown.value = 0;

		// Added on every Enter and removed on Exit, so each visit has exactly one listener.
		languageDropdown.onValueChanged.AddListener(OnChangeLanguage);
		countryDropdown.onValueChanged.AddListener(OnChangeCountry);
		yearDropdown.onValueChanged.AddListener(OnChangeYear);
		monthDropdown.onValueChanged.AddListener(OnChangeMonth);
		dayDropdown.onValueChanged.AddListener(OnChangeDay);

		registerButton.onClick.AddListener(OnClickRegister);

		// The object must be active before StartCoroutine, because Unity cannot start a coroutine
		// on an inactive GameObject.
		SetActive(true);
		StartCoroutine(WaitForAnimation(animationEnter, false));
	}


	void OnChangeEmail(string text){
		Debug.Log(text);	
	}

	void OnChangePassword(string text){
		Debug.Log("Password changed");
	}

	void OnChangeConfirmPassword(string text){
		Debug.Log("Confirm password changed");	
	}

	void OnChangeLanguage(int index){
		Debug.Log(languageDropdown.options[index].text);
	}

	void OnChangeCountry(int index){
		Debug.Log(countryDropdown.options[index].text);
	}

	void OnChangeYear(int index){
		Debug.Log(yearDropdown.options[index].text);
	}

	void OnChangeMonth(int index){
		Debug.Log(monthDropdown.options[index].text);
	}

	void OnChangeDay(int index){

		Debug.Log(dayDropdown.options[index].text);
	}

	void OnClickRegister(){
		errorMessage.text = string.Empty;
		var email = emailInput.text;
		var password = passwordInput.text;
		var passwordConfirm = confirmPasswordInput.text;
		// The selected index is read straight from the code arrays. At index 0 this gives the
		// "Country" or "Language" header, which the validators reject.
		var country = countryCodes[countryDropdown.value];
		var language = languageCodes[languageDropdown.value];
		// Year and day are read as their option text and parsed later. With the year left at index
		// 0 ("1900"), ValidateYear fails because it accepts only years above 1900.
		var year = yearDropdown.options[yearDropdown.value].text; 
		// The dropdown index is zero-based, so the month is the index + 1.
		var month = monthDropdown.value + 1;
		var day = dayDropdown.options[dayDropdown.value].text;

		if(!ValidateEmail(email)){
			errorMessage.text += "Email is invalid.";
			return;
		}


		if(!ValidatePassword(password)){
			errorMessage.text += "Password is invalid.";	
			return;
		}

		if(!ValidatePasswordMatch(password, passwordConfirm)){
			errorMessage.text += "Password doesn't match.";		
			return;
		}

		if(!ValidateCountry(country)){
			errorMessage.text += "Please select a country.";
			return;
		}

		if(!ValidateLanguage(language)){
			errorMessage.text += "Please select a language.";
			return;
		}

		if(!ValidateYear(year)){
			errorMessage.text += "Please select year.";
			return;
		}

		if(!ValidateMonth(month)){
			errorMessage.text += "Please select month.";
			return;
		}

		if (!ValidateDay(day)){
			errorMessage.text += "Please select day.";
			return;
		}

		// A day the month does not have, for example 31 with month 2, is no birth date.
		if (Convert.ToInt32(day) > DateTime.DaysInMonth(Convert.ToInt32(year), month)){
			errorMessage.text += "Birth date is invalid.";
			return;
		}

		var birthDate = new DateTime(Convert.ToInt32(year), month, Convert.ToInt32(day));

		if(!ValidateBirthDate(birthDate)){
			errorMessage.text += "Birth date is invalid.";
			return;
		}

		// Locks the form while the request is in flight so it cannot be sent twice.
		SetInteractable(false);

		// The body has the shape {email, password, details:{language, country, dateOfBirth}}, with
		// the date written as yyyy-MM-dd.
		var json = new JSONObject();
		json.AddField("email", email);
		json.AddField("password", password);

		var details = new JSONObject();
		details.AddField("language", language);
		details.AddField("country", country);
		details.AddField("dateOfBirth", birthDate.ToString("yyyy-MM-dd"));

		json.AddField("details", details);


		Pops.instance.PostTelemetry("create_account_clicked");
		Pops.instance.Register(json, response => {
			RegisterSuccessful(response);
		}, response => {
			errorMessage.text = response.GetField("result").str;
			SetInteractable(true);
		});
	}

	void RegisterSuccessful (JSONObject response)
	{
		// Reads the credentials from the input fields again. They are still locked, so they hold
		// what was registered.
		Pops.instance.Login(emailInput.text, passwordInput.text, response2 => {
			OnSuccessLogin();
		}, response2 => {
			errorMessage.text = response2.GetField("result").str;
			SetInteractable(true);
		});
	}

	void OnSuccessLogin()
	{
		// Keeps the email across sessions under the key "email".
		PlayerPrefs.SetString("email", emailInput.text);
		PlayerPrefs.Save();

		Pops.instance.PostTelemetry("create_account");
		Pops.instance.PostTelemetry("create_account_login");

		Debug.Log("OnSuccessLogin()");

		GameController.instance.InitAfterLogin();

	}

	public override void Exit ()
	{
		// The input-field listeners added in Start are not removed here and stay for the object's
		// lifetime.
		languageDropdown.onValueChanged.RemoveListener(OnChangeLanguage);
		countryDropdown.onValueChanged.RemoveListener(OnChangeCountry);
		yearDropdown.onValueChanged.RemoveListener(OnChangeYear);
		monthDropdown.onValueChanged.RemoveListener(OnChangeMonth);
		dayDropdown.onValueChanged.RemoveListener(OnChangeDay);

		registerButton.onClick.RemoveListener(OnClickRegister);
		StartCoroutine(WaitForAnimation(animationExit, true));
	}

	void SetInteractable(bool value){
		registerButton.interactable = value;
		emailInput.interactable = value;
		passwordInput.interactable = value;
		confirmPasswordInput.interactable = value;
		countryDropdown.interactable = value;
		languageDropdown.interactable = value;

		yearDropdown.interactable = value;
		monthDropdown.interactable = value;
		dayDropdown.interactable = value;
	}

	public override void SetActive (bool value)
	{
		gameObject.SetActive (value);
	}

	bool ValidateEmail(string email){
		return Regex.Match(email, @"^.+@.+\..+$").Success;
	}

	bool ValidatePassword(string password){
		// Needs at least 6 characters and rejects the exact text "password".
		return password.Length >= 6 && password != "password";
	}

	bool ValidatePasswordMatch(string password, string passwordConfirm){
		return password == passwordConfirm;
	}

	bool ValidateCountry(string country){
		return country != "Country";
	}

	bool ValidateLanguage(string language){		
		return language != "Language";
	}

	bool ValidateYear(string year){
		return Int32.TryParse(year, out var i) && (i > 1900 && i < DateTime.Now.Year);
	}

	bool ValidateMonth(int month){
		return month > 0 && month < 13;
	}

	bool ValidateDay(string day){
		return Int32.TryParse(day, out var i) && (i > 0 && i < 32);
	}

	bool ValidateBirthDate(DateTime birthDate){
		// Example: a person born 12 years ago plus validAge 13 lands one year in the future, so
		// the check fails.
		var validDate = birthDate.AddYears(validAge);
		return validDate < DateTime.Now;
	}
}
