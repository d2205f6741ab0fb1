/*
 * Holds static helpers for showing counts with a unit prefix and for converting between a 3D chunk
 * position and a flat index in a grid whose x varies fastest, then y, then z.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Utils
{
    public static class Helpers
    {
        public static string MemoryNotation(this ulong input)
        {
            const string prefix = " KMGTE";
            if (input == 0) return "0";
            if (input < 1000) return $"{input}";
            var i = 0;
            var c = input;
            var f = (float)c;
            // Integer and float copies are divided together, e.g. 1500 gives c 1, f 1.5, i 1 and
            // prints 1.5K, while 25000 prints 25K.
            while (c >= 1000)
            {
                c /= 1000;
                f /= 1000;
                i++;
            }

            // Inputs of 10^18 or more reach i = 6, past the six-character prefix string, and
            // throw.
            if (i >= prefix.Length)
                throw new IndexOutOfRangeException($"MemoryNotation({input}: i:{c}, f:{f}, c:{i})");
            if (c < 10)
                return $"{f:G2}{prefix[i]}";
            return $"{c}{prefix[i]}";
        }

        public static int VectorToIndex(in Vector3Int chunkPos, in Vector3Int nChunks)
        {
            // Example: in a 4×3×2 grid, position (1,2,1) maps to ((1·3)+2)·4+1 = 21.
            return ((chunkPos.z * nChunks.y) + chunkPos.y) * nChunks.x + chunkPos.x;
        }

        public static Vector3Int IndexToVector(in int iChunk, in Vector3Int nChunks)
        {
            var c = Vector3Int.zero;
            // This is the inverse of VectorToIndex: for 21 in the same grid, z = 21/12 = 1,
            // remainder 9 gives y = 2 and x = 1.
            c.z = iChunk / (nChunks.y * nChunks.x);
            var c1 = iChunk % (nChunks.y * nChunks.x);
            c.y = c1 / nChunks.x;
            c.x = c1 % nChunks.x;
            return c;
        }
    }
}
