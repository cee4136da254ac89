namespace UnityEngineInternal
{
	/// <summary>
	/// The four neighbours of a patch. Bit i of an edge mask belongs to direction i.
	/// </summary>
	internal enum Direction
	{
		Up,		// y + 1
		Down,	// y - 1
		Left,	// x - 1
		Right	// x + 1
	}
}
