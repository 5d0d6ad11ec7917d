using System.Collections.Generic;

/// <summary>
/// Key and value pairs for one telemetry event, each as {"key": ..., "value": ...}.
/// </summary>
public class TelemetryParameters
{
	private List<JSONObject> parameters = new List<JSONObject>();

	public List<JSONObject> Parameters
	{
		get { return parameters; }
	}

	public void Add(string key, string value)
	{
		NewParameter(key).AddField("value", value);
	}

	public void Add(string key, int value)
	{
		NewParameter(key).AddField("value", value);
	}

	public void Add(string key, float value)
	{
		NewParameter(key).AddField("value", value);
	}

	JSONObject NewParameter(string key)
	{
		JSONObject parameter = new JSONObject();
		parameter.AddField("key", key);
		parameters.Add(parameter);
		return parameter;
	}
}
