/*
 * Sends JSON requests through BestHTTP and turns each reply into a success or failure callback.
 * GET, PUT and POST each build an HTTPRequest whose completion handler captures the caller's two
 * callbacks. They copy the given headers, add a fixed user-agent, set a two-second connect timeout
 * and send. Bodies are the JSON text encoded as UTF-8. HandleResponse then decides which callback
 * runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BestHTTP;
using System.Text;

public class PopsHTTP {
	private static UTF8Encoding encoding = new UTF8Encoding();
	private static string USER_AGENT = "cleopatra/1.0";
	
	public static void GET (string address, Dictionary<string,string> headers, JSONCallback successCallback = null, JSONCallback failCallback = null) {
		HTTPRequest request = new HTTPRequest(new Uri(address), HTTPMethods.Get, (originalRequest, response) => HandleResponse(originalRequest, response, successCallback, failCallback));
		
		// headers is enumerated without a null check, so callers pass an empty dictionary when
		// they have no headers.
		foreach (var header in headers) {
			request.AddHeader(header.Key, header.Value);
		}

		AddUserAgentHeader(request);
		// Limits only connection setup to two seconds, not the whole exchange.
		request.ConnectTimeout = new TimeSpan(0, 0, 2);

		request.Send ();
	}
	
	public static void PUT (string address, JSONObject putData, Dictionary<string,string> headers, JSONCallback successCallback = null, JSONCallback failCallback = null) {
		HTTPRequest request = new HTTPRequest(new Uri(address), HTTPMethods.Put, (originalRequest, response) => HandleResponse(originalRequest, response, successCallback, failCallback));
		
		foreach (var header in headers) {
			request.AddHeader(header.Key, header.Value);
		}
		
		AddUserAgentHeader(request);

		// The body is optional here because Login sends a PUT with no body.
		if(putData != null) {
			request.RawData = encoding.GetBytes(putData.ToString());
		}
		request.ConnectTimeout = new TimeSpan(0, 0, 2);
		request.Send ();
	}
	
	public static void POST (string address, JSONObject postData, Dictionary<string,string> headers, JSONCallback successCallback = null, JSONCallback failCallback = null) {
		HTTPRequest request = new HTTPRequest(new Uri(address), HTTPMethods.Post, (originalRequest, response) => HandleResponse(originalRequest, response, successCallback, failCallback));
		
		foreach (var header in headers) {
			request.AddHeader(header.Key, header.Value);
		}

		AddUserAgentHeader(request);
		
		// Unlike PUT, the body is not checked, so postData must be non-null.
		request.RawData = encoding.GetBytes(postData.ToString());
		request.ConnectTimeout = new TimeSpan(0, 0, 2);

		request.Send ();
	}
	
	/// <summary>
	/// A null response means no reply arrived and is reported as {"result":"offline"}. Otherwise
	/// the text is parsed and only a result field equal to "Failure" goes to failCallback. For
	/// example, {"result":"Failure"} fails, while {"session":{...}} or a reply with no result field
	/// succeeds.
	/// </summary>
	private static void HandleResponse(HTTPRequest originalRequest, HTTPResponse response, JSONCallback successCallback, JSONCallback failCallback) {
		if(response == null) {
			Debug.Log("We are not connected!");
			if(failCallback != null) {
				JSONObject errorMessage = new JSONObject();
				errorMessage.SetField("result", "offline");
				failCallback(errorMessage);
			}
		}        
        else {
            Debug.Log("ResponseData: "+response.DataAsText);
			
			JSONObject serverResponse = new JSONObject(response.DataAsText, -2, false, false);
			string result;
			serverResponse.GetField(out result, "result", string.Empty);

			// The comparison is exact and case-sensitive, so "failure" counts as success.
			if(result == "Failure") {
				Debug.Log("Failed request.");
				Debug.Log(serverResponse);
				if(failCallback != null) {
					failCallback(serverResponse);
				}
			} else {
				Debug.Log("Success request.");
				Debug.Log(serverResponse);
				if(successCallback != null) {
					successCallback(serverResponse);
				}
			}
		}
	}
	
	private static void AddUserAgentHeader(HTTPRequest request) {
		request.AddHeader("user-agent", USER_AGENT);
	}
}
