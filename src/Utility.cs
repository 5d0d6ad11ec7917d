using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

public static class Utility
{
	/// <summary>
	/// A copy that shares nothing with the original, nested tables and lists included.
	/// </summary>
	public static T DeepClone<T>(T obj)
	{
		using (MemoryStream stream = new MemoryStream())
		{
			BinaryFormatter bf = new BinaryFormatter();
			bf.Serialize(stream, obj);
			stream.Position = 0;
			return (T)bf.Deserialize(stream);
		}
	}
}
