using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;

namespace IXVEVO.Smarttce.TransferInterface.Utils
{
	/// <summary>
	/// This class implements json serialization and deserialization methods.
	/// </summary>
	class JsonUtils
	{
		/// <summary>
		/// Json serializer method.
		/// </summary>
		/// <typeparam name="T">The type of the object which will be serialized</typeparam>
		/// <param name="objectToSerialize">The object to serialize.</param>
		/// <returns>A string with the json serialized string</returns>
		public static String JsonSerializer<T>(T objectToSerialize)
		{
			// Any serialization error gives an empty string instead of an exception.
			try
			{
				DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
				MemoryStream ms = new MemoryStream();
				s.WriteObject(ms, objectToSerialize);
				String json = Encoding.UTF8.GetString(ms.ToArray());
				ms.Close();
				return json;
			}
			catch
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Json Deserializer method.
		/// </summary>
		/// <typeparam name="T">The type of the object to be deserialized.</typeparam>
		/// <param name="jsonString">The json string to be deserialized.</param>
		/// <returns>The object deserialized from the json string.</returns>
		public static T JsonDeserialize<T>(String jsonString)
		{
			// Unlike serialization, failures here are passed to the caller.
			DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(T));
			// Reads the text as UTF-8, the encoding the JSON serializer expects.
			MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString));
			return (T)ser.ReadObject(ms);
		}
	}
}
