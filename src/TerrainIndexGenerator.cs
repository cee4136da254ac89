namespace UnityEngineInternal
{
	/// <summary>
	/// Builds the triangle strip of a patch for each edge mask, once per mask. Vertex (x, y) of
	/// the patchSize x patchSize grid is index y * patchSize + x.
	/// </summary>
	internal class TerrainIndexGenerator
	{
		private int m_PatchSize;
		private int[][] m_Strips = new int[16][];

		public TerrainIndexGenerator(int patchSize)
		{
			m_PatchSize = patchSize;
		}

		public int[] GetIndexStrip(int edgeMask)
		{
			if (m_Strips[edgeMask] == null)
			{
				m_Strips[edgeMask] = BuildStrip(edgeMask);
			}
			return m_Strips[edgeMask];
		}

		/// <summary>
		/// One strip running along each pair of rows, the rows joined by two repeated indices so
		/// that every row starts on the same winding.
		/// </summary>
		private int[] BuildStrip(int edgeMask)
		{
			int rows = m_PatchSize - 1;
			int[] strip = new int[rows * (m_PatchSize * 2 + 2) - 2];
			int n = 0;
			for (int y = 0; y < rows; y++)
			{
				if (y > 0)
				{
					strip[n] = strip[n - 1];
					strip[n + 1] = GetIndex(0, y, edgeMask);
					n += 2;
				}
				for (int x = 0; x < m_PatchSize; x++)
				{
					strip[n++] = GetIndex(x, y, edgeMask);
					strip[n++] = GetIndex(x, y + 1, edgeMask);
				}
			}
			return strip;
		}

		/// <summary>
		/// An edge whose bit is clear meets a coarser neighbour, so each of its odd vertices is
		/// pointed at the even vertex before it and the edge keeps the neighbour's vertices only.
		/// </summary>
		private int GetIndex(int x, int y, int edgeMask)
		{
			int last = m_PatchSize - 1;
			if ((x & 1) == 1 && ((y == last && (edgeMask & (1 << (int)Direction.Up)) == 0) || (y == 0 && (edgeMask & (1 << (int)Direction.Down)) == 0)))
			{
				x--;
			}
			if ((y & 1) == 1 && ((x == 0 && (edgeMask & (1 << (int)Direction.Left)) == 0) || (x == last && (edgeMask & (1 << (int)Direction.Right)) == 0)))
			{
				y--;
			}
			return y * m_PatchSize + x;
		}
	}
}
