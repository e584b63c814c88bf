namespace ArenaMapPort.Shared
{
    /// Lamps wanted at cells no template lamp covers: the template of each
    /// (it must stand on a floor whose girders already match that height),
    /// the height bucket the cells round to, and the cell centres as 2*n
    /// floats x0,z0, ... in current Arena space.
    public sealed class ArenaLampFillDescriptor
    {
        public ArenaLampFillDescriptor(string TemplatePath, float Y, float[] Cells)
        {
            this.TemplatePath = TemplatePath;
            this.Y = Y;
            this.Cells = Cells;
        }

        public string TemplatePath { get; }

        public float Y { get; }

        public float[] Cells { get; }

        public int Count
        {
            // An odd-length array drops its last float: 6 or 7 floats both give 3 cells.
            get { return Cells.Length / 2; }
        }

        public float CellX(int index)
        {
            // Cell i reads Cells[2i] and Cells[2i+1]; an index of Count or more throws.
            return Cells[2 * index];
        }

        public float CellZ(int index)
        {
            return Cells[2 * index + 1];
        }

        /// The clone's object name — never part of any guarantee, so both
        /// sides derive it the same way for reporting.
        public static string CloneName(string templateName, int index)
        {
            // "Lamp" with index 2 gives "Lamp (fill 2)".
            return templateName + " (fill " + index.ToString() + ")";
        }
    }
}
