using System.Text;
using Irrelevant.Assets.Scripts.Multiplayer;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The multiplayer sync check compares CRC32 registers that every peer builds from its own game state.
	/// </summary>
	public class SyncChecksumTests
	{
		[Fact]
		public void RegisterOfTheStandardCheckInputIsTheInvertedCheckValue()
		{
			var crc = new CRC32();
			crc.Include(Encoding.ASCII.GetBytes("123456789"));
			Assert.Equal(~0xCBF43926u, crc.CRC);
		}

		[Fact]
		public void AWordIsIncludedAsItsLittleEndianBytes()
		{
			var word = new CRC32();
			word.Include(0x01020304u);
			var bytes = new CRC32();
			bytes.Include(new byte[] { 4, 3, 2, 1 });
			Assert.Equal(bytes.CRC, word.CRC);
		}
	}
}
