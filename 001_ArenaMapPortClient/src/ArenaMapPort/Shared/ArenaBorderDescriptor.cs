namespace ArenaMapPort.Shared
{
    /// One impassable boundary segment: the world coordinates of its two
    /// floor corners (X0,Z0) and (X1,Z1), spanning from MinY up to MaxY.
    public sealed class ArenaBorderDescriptor
    {
        /// <summary>
        /// No ordering is enforced between the two corners or between MinY and MaxY.
        /// </summary>
        public ArenaBorderDescriptor(string Name, float X0, float Z0, float X1, float Z1, float MinY, float MaxY)
        {
            this.Name = Name;
            this.X0 = X0;
            this.Z0 = Z0;
            this.X1 = X1;
            this.Z1 = Z1;
            this.MinY = MinY;
            this.MaxY = MaxY;
        }

        public string Name { get; }

        public float X0 { get; }

        public float Z0 { get; }

        public float X1 { get; }

        public float Z1 { get; }

        public float MinY { get; }

        public float MaxY { get; }
    }
}
