namespace UnityEngineInternal
{
	/// <summary>
	/// A quadtree node's state for one frame. LoddedAway is the default, so a new node has no
	/// mesh yet and the first RenderStep3 builds one.
	/// </summary>
	internal enum Visibility
	{
		LoddedAway,
		DrawSelf,
		DrawChild
	}
}
