/*
 * Keeps one persistent MonoBehaviour that builds service addresses into the static routes table
 * and sends login, registration, inventory, offer, news, epub, telemetry, password-reset and
 * storage requests through PopsHTTP. Awake keeps the first instance and fills routes, so the
 * request methods depend on BuildRoutes having run first. Login stores the returned session JSON
 * in memory and writes it to a three-line file, and SessionAuth reloads that file when memory is
 * empty. Authenticated calls take their Authorization header from the session token.
 * OnApplicationFocus follows focus changes to post start and exit telemetry with a per-session id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using System.Security.Cryptography;
using System.IO;
using System.Text;

using BestHTTP;

public class Pops : MonoBehaviour
{
	/// <summary>
	/// Singleton set by the first Awake; the focus handler posts telemetry through it.
	/// </summary>
	public static Pops instance;
	/// <summary>
	/// Read only by SandboxPath while BuildRoutes formats addresses, so changing it has no effect
	/// until routes are rebuilt.
	/// </summary>
	private bool isSandbox;
	/// <summary>
	/// Returned by GetUserId when neither a session nor PlayerPrefs holds a user id;
	/// HasNeverLoggedIn compares against it.
	/// </summary>
	public const string DEFAULT_USER_ID = "1234";

	/// <summary>
	/// Static and shared by every request method; indexing it before BuildRoutes runs throws
	/// KeyNotFoundException.
	/// </summary>
	public static Dictionary<Route,string> routes = new Dictionary<Route, string>();
    public static string gameId = "blackadder";
	/// <summary>
	/// Replaced by InitTelemetry during Awake; sent in gratis-offer orders and in telemetry
	/// metadata.
	/// </summary>
	public static string universe = "mobile";
	/// <summary>
	/// The account service address, with {0} for the host part (api, services, files, telemetry).
	/// </summary>
	public static string serviceAddress = "https://{0}.publisher.example/";
	
	// This and hashing algorithm are used because we don't want to send password in clear text
	// even though we are communication over HTTPS.
	private string salt = "SALT_PLACEHOLDER";
	
	/// <summary>
	/// Holds userid, token and timestamp fields; null means not logged in for IsLoggedIn and the
	/// authenticated calls.
	/// </summary>
	private JSONObject session;
	 
	/// <summary>
	/// Appended directly to Application.persistentDataPath, so the leading slash supplies the path
	/// separator.
	/// </summary>
	private string sessionPath = "/session3.dat";
	private string ownershipPath = "/ownership.dat";

    /// <summary>
    /// Together with focus, lets OnApplicationFocus tell the first focus gain (cold start) from
    /// later ones (hot start).
    /// </summary>
    private bool hasDoneColdStart;
	private bool focus;

	/// <summary>
	/// Regenerated on each focus gain and sent as application_session_id, so events between a start
	/// and an exit share one id.
	/// </summary>
	private Guid telemetrySessionId;
	/// <summary>
	/// Set at each start; subtracted from the current time to get session_length on exit.
	/// </summary>
	private DateTime telemetrySessionTime;
	
	private void Awake() 
	{
		if (instance == null) {
			DontDestroyOnLoad(this);
			instance = this;
		} 
		else if (instance != this) {
			// Destroy(this) removes only this component, not its GameObject; the duplicate returns
			// here so it leaves the shared routes alone.
			Destroy(this);
			return;
		}
		
		// Production addresses with no sandbox prefix; this must run before any request method
		// indexes routes.
		BuildRoutes(false);
		InitTelemetry();
	}
	
	public void InitTelemetry() {
		universe = "android";
	}

	IEnumerator TestConnection() {
		while(true) {
			HTTPRequest request = new HTTPRequest(new Uri("https://api.publisher.example/"));
			request.Send ();
		
			yield return StartCoroutine(request);

			yield return new WaitForSeconds(5);
			Debug.Log("Test: "+request.Response);
			Debug.Log("req state: "+request.State);
		}
	}
	
	/// <summary>
	/// Each address formats serviceAddress with a host part, so "api" fills {0} and is followed by
	/// the optional sandbox prefix. Only LOGIN, REGISTER, AUTH and GET_INVENTORY include
	/// SandboxPath; the other routes are the same in both modes.
	/// </summary>
	public void BuildRoutes(bool isSandbox) {
		this.isSandbox = isSandbox;
		
		// Clearing first keeps a second call from failing, since Dictionary.Add throws on a key
		// that already exists.
		routes.Clear();
		routes.Add(Route.LOGIN,	   string.Format(serviceAddress, "api")+SandboxPath()+"accounts/sessions/"+gameId);
		routes.Add(Route.REGISTER, string.Format(serviceAddress, "api")+SandboxPath()+"accounts/");
		routes.Add(Route.AUTH,	   string.Format(serviceAddress, "api")+SandboxPath()+"accounts/auth");
		
		routes.Add(Route.GET_INVENTORY,	   string.Format(serviceAddress, "api")+SandboxPath()+"inventory");
		routes.Add(Route.GET_OFFERS,	   string.Format(serviceAddress, "api")+"bertil/offers/"+gameId+"_stage");
		routes.Add(Route.ORDER_GRATIS_OFFER, string.Format(serviceAddress, "api")+"bertil/gratis");
		
		routes.Add(Route.NEWS_FEED,	    string.Format(serviceAddress, "services")+"head/feeds/"+gameId+"/feed.json");
		routes.Add(Route.EPUB_FILE,	    string.Format(serviceAddress, "files")+"epub/");
		routes.Add(Route.TELEMETRY,	    string.Format(serviceAddress, "telemetry")+"v2/"+gameId);

		routes.Add(Route.RESET_PASSWORD,   string.Format(serviceAddress, "api")+"accounts/password-reset");
		routes.Add(Route.GET_OWNED_PRODUCTS,   string.Format(serviceAddress, "api")+"inventory/products");
		routes.Add(Route.STORAGE_WRITE,    string.Format(serviceAddress, "api")+"storage/u/ck2");
	}
	
	// ### LOGIN ###
	public void Login(string email, string password, JSONCallback successCallback = null, JSONCallback failCallback = null) {
		// Cleared first so IsLoggedIn stays false while the request is pending and after it fails.
		session = null;
		
		Debug.Log("email: "+email);
		
		// The password is concatenated with the salt and hashed to 64 lowercase hex characters
		// before it leaves the device.
		string sha256 = Sha256_hash(password+salt);
		string address = routes[Route.LOGIN];
		
		string hawkAuthData = GetHawkAuthData(email, sha256);
		
		Dictionary<string,string> headers = new Dictionary<string, string>();
		headers.Add("Authorization", hawkAuthData);
		
		// PUT with no body. On success the response's session field becomes the current session
		// and is written to disk before the caller's callback sees the full response.
		PopsHTTP.PUT(address, null, headers,
			new JSONCallback((JSONObject response) => {
				session = response.GetField("session");
		
				SaveSession();
				
				if (successCallback != null) successCallback(response);
			}),
			failCallback
		);
	}
	
	// ### REGISTER ###
	public void Register(JSONObject form, JSONCallback successCallback = null, JSONCallback failCallback = null) {
		Dictionary<string,string> headers = new Dictionary<string, string> ();
		// Sends the form as the JSON body with no extra headers and leaves the session unchanged.
		PopsHTTP.POST(routes[Route.REGISTER], form, headers, successCallback, failCallback);
	}
	
	// ### SESSION AUTH ###
	public void SessionAuth(JSONCallback successCallback = null, JSONCallback failCallback = null) {
		// There are three cases: a session in memory is used directly, a saved file is loaded
		// first, and with neither the request fails locally.
		if(session != null) {
			string sessionAuthData = GetSessionAuthData();
			
			Dictionary<string,string> headers = new Dictionary<string, string>();
			headers.Add("Authorization", sessionAuthData);
			
			PopsHTTP.GET(routes[Route.AUTH], headers, successCallback, failCallback);
		} else if (File.Exists(Application.persistentDataPath + sessionPath)) {
			// Fills session from disk so GetSessionAuthData below has a token to send.
			LoadSession();
			
			string sessionAuthData = GetSessionAuthData();
			
			Dictionary<string,string> headers = new Dictionary<string, string>();
			headers.Add("Authorization", sessionAuthData);
			
			PopsHTTP.GET(routes[Route.AUTH], headers, successCallback, failCallback);
		} else {
			// No request is sent; the fail callback runs at once with a result message.
			JSONObject response = new JSONObject();
			response.AddField("result", "Failed: No session stored.");
			if (failCallback != null) failCallback(response);
		}
	}
	
	// ### LOAD INVENTORY ###
	public void LoadInventory(JSONCallback successCallback = null, JSONCallback failCallback = null) {
		// Checks only the in-memory session, so after a restart SessionAuth or Login must run
		// before this succeeds.
		if(!IsLoggedIn()) { 
			HandleNotLoggedIn(failCallback);
			return;
        }

		string sessionAuthData = GetSessionAuthData();

		Dictionary<string,string> headers = new Dictionary<string, string>();
		headers.Add("Authorization", sessionAuthData);
		PopsHTTP.GET(routes[Route.GET_INVENTORY], headers, successCallback, failCallback);
	}
	
	// ### GET OWNED PRODUCTS###
	public void LoadProducts(JSONCallback successCallback = null, JSONCallback failCallback = null) {
		if(!IsLoggedIn()) { 
			HandleNotLoggedIn(failCallback);
			return;
		}
		
		string sessionAuthData = GetSessionAuthData();
		
		Dictionary<string,string> headers = new Dictionary<string, string>();
		headers.Add("Authorization", sessionAuthData);
		PopsHTTP.GET(routes[Route.GET_OWNED_PRODUCTS], headers, successCallback, failCallback);
	}

	// ### LOAD OFFERS ###
	public void LoadOffers(JSONCallback successCallback = null, JSONCallback failCallback = null) {
		// Offers need no session, so no Authorization header is added.
		Dictionary<string,string> headers = new Dictionary<string, string>();
		headers.Add("Content-Type", "application/json");

		PopsHTTP.GET(routes[Route.GET_OFFERS], headers, successCallback, failCallback);
	}

	// ### GET A GRATIS OFFER ###
	public void OrderGratisOffer(int offerId, JSONCallback successCallback = null, JSONCallback failCallback = null) {
		// Same in-memory session check as LoadInventory, answered with the "offline" result when
		// it fails.
		if(!IsLoggedIn()) {
			HandleNotLoggedIn(failCallback);
			return;
		}
		Debug.Log("Try Order Gratis Offer.");

		Dictionary<string,string> headers = new Dictionary<string, string>();
		headers.Add("Content-Type", "application/json");

		Debug.Log("Offer id: "+offerId);
		
		JSONObject message = new JSONObject();
		message.AddField("universe", universe);
		// Falls back to PlayerPrefs or DEFAULT_USER_ID when no session is loaded; see GetUserId.
		message.AddField("userid", GetUserId());
		message.AddField("offer", offerId);

		PopsHTTP.POST(routes[Route.ORDER_GRATIS_OFFER], message, headers, successCallback, failCallback);
	}

	// ### GET EPUB 3.0 FILE ###
	public IEnumerator LoadEpub(string file, EpubCallback successCallback = null, Callback failCallback = null) {
		Debug.Log("# started get epub");
        WWW www = new WWW(routes[Route.EPUB_FILE] + file);
		yield return www;
		Debug.Log("# fetched epub");

		// On a download error the request is disposed, the fail callback runs and the coroutine
		// ends without calling WriteEpub.
		if(www.error != null){
			Debug.Log(www.error);
			www.Dispose();
			if (failCallback != null) failCallback();
			yield break;
		}

		Debug.Log("# success epub");
		// WriteEpub receives the downloaded bytes and their size before www is disposed on the
		// next line.
		UEPub.UEPubReader epubReader = ResourceController.instance.WriteEpub(file, www.bytes, www.size);
		www.Dispose();
		www = null;
		
		if (successCallback != null) successCallback(epubReader);
	}

	// ### LOAD NEWS FEED ###
	public void LoadNewsFeed(JSONCallback successCallback = null, JSONCallback failCallback = null) {
		Debug.Log("Load News Feed.");

		Dictionary<string,string> headers = new Dictionary<string, string>();
		PopsHTTP.GET(routes[Route.NEWS_FEED], headers, successCallback, failCallback);
	}

	// ### POST TELEMETRY ###
	public void PostTelemetry(string eventName, TelemetryParameters parameters = null) {
		Dictionary<string, string> headers = new Dictionary<string, string>();
		headers.Add("Content-Type", "application/json");
		
		JSONObject metaData = new JSONObject();
		metaData.AddField("paradox_account_id", GetUserId());
		metaData.AddField("universe", universe);
		// The account id above and the install id here are sent as separate fields.
		metaData.AddField("user_id", GameController.instance.GetInstallId());
		metaData.AddField("application_session_id", telemetrySessionId.ToString());
		metaData.AddField("application_version", Application.version);
		
		Debug.Log(metaData);
		
		// A null argument becomes an empty parameter set, so key_values is sent as an empty array.
		if (parameters == null) {
			parameters = new TelemetryParameters();
		}
		
		JSONObject paramValues = JSONObject.arr;
		
		foreach (JSONObject param in parameters.Parameters) {
			paramValues.list.Add(param);
		}
		
		JSONObject telemetryData = JSONObject.arr;
		
		JSONObject telemetryValues = new JSONObject();
		
		// UTC time, formatted with a literal Z suffix.
		telemetryValues.AddField("timestamp", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
		telemetryValues.AddField("event", eventName);
		telemetryValues.AddField("key_values", paramValues);

		telemetryData.Add(telemetryValues);
		
		JSONObject message = new JSONObject();
		message.AddField("meta", metaData);
		message.AddField("data", telemetryData);

	    PopsHTTP.POST (Pops.routes [Route.TELEMETRY], message, headers, null, null);
	}

	// ### REEST PASSWORD ###
	public void ResetPassword(string email, JSONCallback successCallback = null, JSONCallback failCallback = null) {
	    // Needs no session; only the email and a fixed template name are sent.
	    Dictionary<string, string> headers = new Dictionary<string, string>();
	    headers.Add("Content-Type", "application/json");
	    
	    JSONObject message = new JSONObject();
	    message.AddField("email", email);
	    message.AddField("emailTemplate", "default-paradox-reset-email");

	    PopsHTTP.POST(Pops.routes[Route.RESET_PASSWORD], message, headers, successCallback, failCallback);
	}

	// ### STORAGE WRITE ###
	public void StorageWrite(string path, string value, JSONCallback successCallback = null, JSONCallback failCallback = null) {
	    // Unlike LoadInventory this does not check IsLoggedIn; without a session GetSessionToken
	    // yields an empty token.
	    Dictionary<string, string> headers = new Dictionary<string, string>();
	    headers.Add("Content-Type", "application/json");

	    string sessionAuthData = GetSessionAuthData();
	    headers.Add("Authorization", sessionAuthData);

	    // The body is an array holding one {path, value} item.
	    JSONObject message = JSONObject.arr;
	    List<JSONObject> content = message.list;
	    JSONObject item = new JSONObject();
	    item.AddField("path", path);
	    item.AddField("value", value);
	    content.Add(item);

	    Debug.Log("### STORAGE WRITE ### : " + message.ToString());
	    
	    PopsHTTP.PUT(Pops.routes[Route.STORAGE_WRITE], message, headers, successCallback, failCallback);
	}

	/// <summary>
	/// Reads three lines in the order SaveSession writes them: userid, token, then timestamp.
	/// Missing lines become empty strings. FileMode.Open throws if the file is absent, which is why
	/// SessionAuth checks File.Exists first.
	/// </summary>
	private void LoadSession() {
		FileStream file = File.Open (Application.persistentDataPath + sessionPath, FileMode.Open);
		StreamReader reader = new StreamReader(file);
		SessionData sessionData = new SessionData();
		sessionData.userid = reader.ReadLine() ?? string.Empty;
		sessionData.token = reader.ReadLine() ?? string.Empty;
		sessionData.timestamp = reader.ReadLine() ?? string.Empty;
		// Closing the reader also closes the underlying FileStream.
		reader.Close();
		
		session = new JSONObject();
		session.SetField("timestamp", sessionData.timestamp);
		session.SetField("token", sessionData.token);
		session.SetField("userid", sessionData.userid);
	}
	
	/// <summary>
	/// Writes the session as three lines whose order LoadSession depends on. It also stores the
	/// user id in PlayerPrefs so GetUserId can still return it when no session is loaded.
	/// </summary>
	void SaveSession() {
		SessionData sessionData = new SessionData();
		
		if(session == null) {
			// Thrown before File.Create, so a null session leaves any existing file untouched.
			throw new Exception("Can't save null session.");
		}

		// File.Create overwrites an earlier session file rather than appending to it.
		FileStream file = File.Create (Application.persistentDataPath + sessionPath);

		session.GetField(out sessionData.userid, "userid", string.Empty);
		session.GetField(out sessionData.token, "token", string.Empty);
		session.GetField(out sessionData.timestamp, "timestamp", string.Empty);

		PlayerPrefs.SetString("userid", sessionData.userid);
		PlayerPrefs.Save();

		StreamWriter writer = new StreamWriter(file);
		writer.WriteLine(sessionData.userid);
		writer.WriteLine(sessionData.token);
		writer.WriteLine(sessionData.timestamp);

		writer.Close();
	}

	/// <summary>
	/// Writes a single "userId=&lt;id&gt;" line; HasRegisteredOwnership only checks that the file
	/// exists, not what it contains.
	/// </summary>
	public void SaveOwnership() {
		if(session == null) {
			throw new Exception("Can't ownership without session.");
		}

		FileStream file = File.Create (Application.persistentDataPath + ownershipPath);

		string userid = string.Empty;
		session.GetField(out userid, "userid", string.Empty);

		StreamWriter writer = new StreamWriter(file);
		writer.WriteLine("userId=" + userid);
		
		writer.Close();
	}
	
	/// <summary>
	/// Produces {"session":{"token":"..."}} by string concatenation; the token is empty when there
	/// is no session.
	/// </summary>
	private string GetSessionAuthData() {
		string token = GetSessionToken();
		
		return "{\"session\":{\"token\":\""+token+"\"}}";
	}
	
	/// <summary>
	/// Built by concatenation into a JSON string whose key names the hashing scheme.
	/// </summary>
	private string GetHawkAuthData(string email, string saltedAndHashedPassword) {
		return "{\"hawk\":{\"email\":\""+email+"\",\"sha256(password+salt)\":\""+saltedAndHashedPassword+"\"}}";
	}
	
	/// <summary>
	/// Hashes the UTF-8 bytes and writes each of the 32 result bytes as two lowercase hex digits,
	/// so byte 0x0A becomes "0a" and the result is always 64 characters.
	/// </summary>
	static string Sha256_hash(string value) {
		StringBuilder Sb = new StringBuilder();
		
		using (SHA256 hash = SHA256Managed.Create()) {
			Encoding enc = Encoding.UTF8;
			Byte[] result = hash.ComputeHash(enc.GetBytes(value));
			
			foreach (Byte b in result)
				Sb.Append(b.ToString("x2"));
		}
		
		return Sb.ToString();
	}
	
	private string GetSessionToken() {
		if(session == null) {
			return string.Empty;
		}
		
		string token;
		session.GetField(out token, "token", string.Empty); 
		return token;
	}
	
	private string GetSessionTimeStamp() {
		if(session == null) {
			return string.Empty;
		}
		
		string timestamp;
		session.GetField(out timestamp, "timestamp", string.Empty);
		return timestamp;
	}
	
	/// <summary>
	/// Checks in order: the loaded session, then the PlayerPrefs value written by SaveSession, then
	/// DEFAULT_USER_ID.
	/// </summary>
	public string GetUserId() {
		if(session != null) {
			string userid;
			session.GetField(out userid, "userid", string.Empty); 
			return userid;
		}
		else if(PlayerPrefs.HasKey("userid")) {
			string userid = PlayerPrefs.GetString("userid");
			return userid;
		}
		else {
			return DEFAULT_USER_ID;
		}
	}
	
	/// <summary>
	/// Only tests whether a session object is in memory; the token itself is not validated here.
	/// </summary>
	public bool IsLoggedIn() {
		Debug.Log("IsLoggedIn Session:  " + (session != null));
		if(session == null) {
			return false;
		}

		return true;
	}
	
	/// <summary>
	/// True when no session is loaded and GetUserId falls back to the default, meaning either no
	/// user id in PlayerPrefs or a stored id equal to DEFAULT_USER_ID.
	/// </summary>
	public bool HasNeverLoggedIn() {
		if(session == null && GetUserId() == Pops.DEFAULT_USER_ID) {
			return true; 
		}
		
		return false;
	}
	
	public bool HasSavedSession() {
		return File.Exists(Application.persistentDataPath + sessionPath);
	}

	public bool HasRegisteredOwnership() {
		return File.Exists(Application.persistentDataPath + ownershipPath);
	}

	/// <summary>
	/// Gives "sandbox/" or an empty string, inserted after the host for the routes that use it.
	/// </summary>
	private string SandboxPath() {
		if(isSandbox) {
			return "sandbox/";
		} else {
			return string.Empty;
		}
	}

	/// <summary>
	/// Uses the same {"result":"offline"} shape PopsHTTP sends when there is no response, so
	/// callers can treat both cases alike.
	/// </summary>
	private void HandleNotLoggedIn(JSONCallback callback) {
		JSONObject errorMessage = new JSONObject();
		errorMessage.AddField("result", "offline");
		if (callback != null) callback(errorMessage);
	}
	
	/// <summary>
	/// The first focus gain starts a cold session, later gains start hot sessions, and a loss posts
	/// exit_game. For example, focus lost 330 seconds after a start sends session_length 330. Focus
	/// events that repeat the previous state match no branch and send nothing.
	/// </summary>
	void OnApplicationFocus( bool focusStatus ) {
		TelemetryParameters param = new TelemetryParameters();
		
		if(focusStatus == true && hasDoneColdStart == true && focus == false) {
			telemetrySessionTime = DateTime.Now;
			telemetrySessionId   = Guid.NewGuid();
			ResetNotifications();
			Debug.Log("On Application hot start");
			param.Add("loadtype", "hot");
			instance.PostTelemetry("start_game", param);
		}
		else if(focusStatus == true && focus == false) {
			telemetrySessionTime = DateTime.Now;
			telemetrySessionId   = Guid.NewGuid();
			hasDoneColdStart = true;
			ResetNotifications();
			Debug.Log("On Application cold start");
			param.Add("loadtype", "cold");
			instance.PostTelemetry("start_game", param);
		}
		else if(focus == true && focusStatus == false) {
			Debug.Log("On Application pause");
			TimeSpan sessionLength = DateTime.Now - telemetrySessionTime;
			param.Add("session_length", (int) sessionLength.TotalSeconds);
			// Within this branch focusStatus is false, so the value sent is "exit".
			param.Add("exit_type", (focusStatus) ? "suspend" : "exit");
			instance.PostTelemetry("exit_game", param);
		}

		// Updated last so each branch above compares against the previous focus state.
		focus = focusStatus;
	}

	private void ResetNotifications() {
	}

	public bool IsApplicationInFocus() {
		return focus;
	}
}

/// <summary>
/// Holds the three session strings while they move between the file, PlayerPrefs and the session
/// JSON.
/// </summary>
[System.Serializable]
class SessionData {
	public string userid;
	public string token;
	public string timestamp;
}
