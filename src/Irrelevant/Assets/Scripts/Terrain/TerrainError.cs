/*
 * Terrain errors: None (0), or one of two buffer-shortage errors.
 */
namespace Irrelevant.Assets.Scripts.Terrain
{
	public enum TerrainError
	{
		None,
		NotEnoughUpdateBuffers,
		NotEnoughMeshBuffers
	}
}
