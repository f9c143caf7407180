namespace Game.Tests.Map
{
	/// <summary>
	/// The terrain, movement and map generation data, read with the rest of the shipped data as
	/// DataHelper reads it.
	/// </summary>
	static class MapTestData
	{
		public static void Load()
		{
			ShippedData.Load();
		}
	}
}
