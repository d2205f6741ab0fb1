/*
 * Keeps counters for bytes, chunks, quads, vertices and triangles and draws them as a four-column
 * GUILayout table inside one horizontal scope. Every column emits five labels so that its rows
 * line up with the name column. Blank labels fill the cells that have no value.
 */
using UnityEngine;

namespace Cpp
{
    public readonly struct WorkpieceStats
    {
        /// <summary>
        /// OnGUI uses BytesPerVert and BytesPerTria; BytesPerChunk and BytesPerQuad are not used.
        /// </summary>
        private const ulong BytesPerChunk = 32 * 1024;  // 1024 * 1024 / 32
        private const ulong BytesPerQuad = 8;
        private const ulong BytesPerVert = 12;
        private const ulong BytesPerTria = 12;

        public readonly ulong nBytes;
        public readonly ulong nChunks;
        public readonly ulong nQuads;
        public readonly ulong nVerts;
        public readonly ulong nTrias;

        private static string Mn(in ulong i)
        {
            return Utils.Helpers.MemoryNotation(i);
        }

        public void OnGUI()
        {
            using var horizontalScope = new GUILayout.HorizontalScope();
            using (new GUILayout.VerticalScope())
            {
                GUILayout.Label("nBytes:");
                GUILayout.Label("nChunks:");
                GUILayout.Label("nQuads:");
                GUILayout.Label("nVerts:");
                GUILayout.Label("nTrias:");
            }

            using (new GUILayout.VerticalScope())
            {
                // Values go through MemoryNotation, so 1500 shows as 1.5K; only the byte row gets
                // a B suffix.
                GUILayout.Label($"{Mn(nBytes)}B");
                GUILayout.Label($"{Mn(nChunks)}");
                GUILayout.Label($"{Mn(nQuads)}");
                GUILayout.Label($"{Mn(nVerts)}");
                GUILayout.Label($"{Mn(nTrias)}");
            }

            using (new GUILayout.VerticalScope())
            {
                GUILayout.Label("");
                GUILayout.Label("");
                GUILayout.Label("");
                // Estimated memory uses 12 bytes per vertex and per triangle, so 4000 vertices
                // give 48000, shown as 48KB.
                GUILayout.Label($"{Mn(nVerts * BytesPerVert)}B");
                GUILayout.Label($"{Mn(nTrias * BytesPerTria)}B");
            }

            using (new GUILayout.VerticalScope())
            {
                GUILayout.Label("");
                GUILayout.Label("");
                // Quads per chunk uses integer division, so 10 quads over 3 chunks shows 3; a zero
                // divisor shows a dash here and on the next row.
                GUILayout.Label($"{(nChunks > 0 ? Mn(nQuads / nChunks) : "-")} per Chunk");
                // Vertices per quad is divided in double and printed with three decimals, so 4000
                // over 1000 quads gives 4.000.
                GUILayout.Label($"{(nQuads > 0 ? $"{nVerts / (double)nQuads:F3}" : "-")} per Quad");
                GUILayout.Label("");
            }
        }
    }
}
