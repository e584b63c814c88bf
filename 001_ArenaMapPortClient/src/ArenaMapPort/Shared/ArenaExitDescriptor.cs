/*
 * Holds one exit trigger as immutable values: its name, its world position, its collider box size
 * and its Y rotation.
 */
namespace ArenaMapPort.Shared
{
    /// One exit trigger: the transform plus its collider box size.
    public sealed class ArenaExitDescriptor
    {
        /// <summary>
        /// When only the name and position are given, the trigger is a 4 x 3 x 4 box with no
        /// rotation.
        /// </summary>
        public ArenaExitDescriptor(string Name, float X, float Y, float Z,
                                   float SizeX = 4f, float SizeY = 3f, float SizeZ = 4f, float RotationY = 0f)
        {
            this.Name = Name;
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.SizeX = SizeX;
            this.SizeY = SizeY;
            this.SizeZ = SizeZ;
            this.RotationY = RotationY;
        }

        public string Name { get; }

        public float X { get; }

        public float Y { get; }

        public float Z { get; }

        public float SizeX { get; }

        public float SizeY { get; }

        public float SizeZ { get; }

        public float RotationY { get; }
    }
}
