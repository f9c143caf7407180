/*
 * The three Deflate block kinds, valued 0 to 2: stored (Uncompressed), fixed-Huffman (Static) and
 * dynamic-Huffman (Dynamic).
 */
namespace Unity.IO.Compression
{
	internal enum BlockType
	{
		Uncompressed,
		Static,
		Dynamic
	}
}
