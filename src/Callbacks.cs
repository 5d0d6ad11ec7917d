/// <summary>
/// Callback shapes: plain, JSON response, and loaded EPUB reader.
/// </summary>
public delegate void Callback();

public delegate void JSONCallback(JSONObject response);

public delegate void EpubCallback(UEPub.UEPubReader epubReader);
