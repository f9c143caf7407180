/*
 * Stream direction: Decompress (0) or Compress (1).
 */
namespace Unity.IO.Compression
{
	public enum CompressionMode
	{
		Decompress,
		Compress
	}
}
