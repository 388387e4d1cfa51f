namespace NavisWorks23
{
    // Pairs a level's group node with the level's elevation so levels can be sorted
    internal class LevelNode
    {
        public GroupNode node;
        public double elevation;

        public LevelNode(GroupNode node)
        {
            this.node = node;
            // MinValue keeps a level with no elevation set ahead of every real level when sorted.
            elevation = double.MinValue;
        }

        public static int OrderByElevation(LevelNode lhs, LevelNode rhs)
        {
            // Subtraction of two MinValues gives 0, so unset levels compare equal. A NaN
            // difference returns 0 as well.
            double diff = lhs.elevation - rhs.elevation;
            if (diff > 0.0)
            {
                return 1;
            }
            if (diff < 0.0)
            {
                return -1;
            }
            return 0;
        }
    }
}
