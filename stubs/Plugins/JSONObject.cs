// Stand-in for the JSONObject plug-in: a JSON value (null, string, number, bool, object or array)
// with the members the scripts call. Parsing is done by System.Text.Json; text that does not parse
// gives a null-typed object, as the plug-in does.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

public class JSONObject
{
    public enum Type { NULL, STRING, NUMBER, OBJECT, ARRAY, BOOL }

    public Type type = Type.NULL;
    public string str;
    public double n;
    public bool b;
    public List<JSONObject> list = new List<JSONObject>();
    public List<string> keys = new List<string>();

    public JSONObject() { }

    /// <summary>
    /// maxDepth, storeExcessLevels and strict are ignored here. The JSONObject plug-in uses
    /// maxDepth to limit how deep it parses.
    /// </summary>
    public JSONObject(string text, int maxDepth = -2, bool storeExcessLevels = false, bool strict = false)
    {
        try
        {
            using (JsonDocument document = JsonDocument.Parse(text ?? string.Empty))
            {
                Read(document.RootElement);
            }
        }
        catch (JsonException)
        {
            type = Type.NULL;
        }
    }

    /// <summary>An empty JSON array.</summary>
    public static JSONObject arr { get { return new JSONObject { type = Type.ARRAY }; } }

    private void Read(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.String: type = Type.STRING; str = e.GetString(); break;
            case JsonValueKind.Number: type = Type.NUMBER; n = e.GetDouble(); break;
            case JsonValueKind.True: case JsonValueKind.False: type = Type.BOOL; b = e.GetBoolean(); break;
            case JsonValueKind.Array:
                type = Type.ARRAY;
                foreach (JsonElement item in e.EnumerateArray()) { JSONObject child = new JSONObject(); child.Read(item); list.Add(child); }
                break;
            case JsonValueKind.Object:
                type = Type.OBJECT;
                foreach (JsonProperty p in e.EnumerateObject()) { JSONObject child = new JSONObject(); child.Read(p.Value); keys.Add(p.Name); list.Add(child); }
                break;
            default: type = Type.NULL; break;
        }
    }

    public JSONObject GetField(string name)
    {
        int i = type == Type.OBJECT ? keys.IndexOf(name) : -1;
        return i < 0 ? null : list[i];
    }

    /// <summary>Sets field to the string value of name, or to fallback; true when found.</summary>
    public bool GetField(out string field, string name, string fallback)
    {
        JSONObject value = GetField(name);
        field = value != null && value.type == Type.STRING ? value.str : fallback;
        return value != null && value.type == Type.STRING;
    }

    public void AddField(string name, JSONObject value)
    {
        // Turning an array into an object here drops its items, whereas the plug-in keeps them
        // under index keys "0", "1" and so on. A null value is stored as a null-typed field,
        // whereas the plug-in adds nothing for a null object.
        if (type != Type.OBJECT) { type = Type.OBJECT; list.Clear(); keys.Clear(); }
        keys.Add(name);
        list.Add(value ?? new JSONObject());
    }

    public void AddField(string name, string value) { AddField(name, value == null ? new JSONObject() : new JSONObject { type = Type.STRING, str = value }); }
    public void AddField(string name, int value) { AddField(name, new JSONObject { type = Type.NUMBER, n = value }); }
    public void AddField(string name, float value) { AddField(name, new JSONObject { type = Type.NUMBER, n = value }); }
    public void AddField(string name, bool value) { AddField(name, new JSONObject { type = Type.BOOL, b = value }); }

    public void SetField(string name, string value)
    {
        int i = type == Type.OBJECT ? keys.IndexOf(name) : -1;
        if (i < 0) AddField(name, value);
        else list[i] = new JSONObject { type = Type.STRING, str = value };
    }

    public void Add(JSONObject value)
    {
        if (type != Type.ARRAY) { type = Type.ARRAY; list.Clear(); keys.Clear(); }
        list.Add(value);
    }

    public override string ToString()
    {
        switch (type)
        {
            case Type.STRING: return JsonSerializer.Serialize(str);
            case Type.NUMBER: return n.ToString("R", CultureInfo.InvariantCulture);
            case Type.BOOL: return b ? "true" : "false";
            case Type.ARRAY: return "[" + string.Join(",", list.Select(v => v.ToString())) + "]";
            case Type.OBJECT:
                StringBuilder sb = new StringBuilder("{");
                for (int i = 0; i < keys.Count; i++) sb.Append(i > 0 ? "," : "").Append(JsonSerializer.Serialize(keys[i])).Append(':').Append(list[i]);
                return sb.Append('}').ToString();
            default: return "null";
        }
    }
}
