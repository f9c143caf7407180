using System.Collections;

namespace Irrelevant.Assets.Scripts.Terrain
{
    /// <summary>
    /// A width x height grid of flags, such as the heightmap points of a hex that lie under water.
    /// </summary>
    public class BitMask
    {
        private readonly BitArray bits;
        private readonly int width;

        public BitMask(int width, int height)
        {
            this.width = width;
            bits = new BitArray(width * height);
        }

        public bool this[int x, int y]
        {
            get { return bits[y * width + x]; }
            set { bits[y * width + x] = value; }
        }
    }
}
