using System.IO;
using System.Linq;
using Unity.IO.Compression;
using Xunit;

namespace Game.Tests.Data
{
	/// <summary>
	/// Multiplayer games travel deflated: the host writes the save through a compressing
	/// DeflateStream, whose writer closes it, and the client reads it back through a decompressing one.
	/// </summary>
	public class DeflateStreamTests
	{
		[Fact]
		public void DataLongerThanOneBlockSurvivesTheRoundTrip()
		{
			byte[] data = Enumerable.Range(0, 150000).Select(i => (byte)(i * 7)).ToArray();
			byte[] packed;
			using (MemoryStream mem = new MemoryStream())
			{
				using (DeflateStream stream = new DeflateStream(mem, CompressionMode.Compress))
				{
					new BinaryWriter(stream).Write(data);
					stream.Close();
					packed = mem.ToArray();
				}
			}

			byte[] back;
			using (DeflateStream stream = new DeflateStream(new MemoryStream(packed, false), CompressionMode.Decompress))
			{
				back = new BinaryReader(stream).ReadBytes(data.Length + 1);
			}
			Assert.Equal(data, back);
		}
	}
}
