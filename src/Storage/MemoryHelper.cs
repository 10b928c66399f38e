/*
 * Appends a named chunk to a buffer and indexes its offset and length, advancing the running
 * position so repeated calls place chunks end to end.
 */
using System.Collections.Generic;
using QUADATO.Harness.Core.Library;
using QUADATO.Harness.Core.Serialization.Managers;

namespace QUADATO.Harness.StdProviders.Storage
{
	public static class MemoryHelper
	{
		public static void AddNewChunk(string chunkName, byte[] chunkData, 
			ref FlexMemoryStream buffer, ref Dictionary<string, PositionInfo> index, ref int pos)
		{
			// Dictionary.Add throws if the chunk name is already indexed.
			index.Add(chunkName, new PositionInfo() { Length = chunkData.Length, Position = pos });
			buffer.Write(chunkData, 0, chunkData.Length);
			pos += chunkData.Length;
		}
	}
}
