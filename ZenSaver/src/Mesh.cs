namespace ZenSaver {
    // GPU mesh handles
    internal class Mesh {
        /// <summary>
        /// Norm is a per-mesh scale factor.
        /// </summary>
        public uint Vao, Vbo, Ibo; public int Verts; public float Norm; }
}
