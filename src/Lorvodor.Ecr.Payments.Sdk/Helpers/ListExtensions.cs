/*
 * Deep-copies a list by serializing it into memory with BinaryFormatter and deserializing a new,
 * independent copy.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Lorvodor.Ecr.Payments.Sdk.Helpers
{
	public static class ListExtensions
	{
		public static List<T> CloneList<T>(this List<T> oldList)
		{
			BinaryFormatter formatter = new BinaryFormatter();
			MemoryStream stream = new MemoryStream();
			formatter.Serialize(stream, oldList);
			// Rewinds to the start so Deserialize reads the bytes just written rather than the
			// empty end of the stream.
			stream.Position = 0;
			return (List<T>)formatter.Deserialize(stream);
		}
	}
}
