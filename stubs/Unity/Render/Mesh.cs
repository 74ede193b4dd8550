// Stand-in for Unity's Mesh and MeshFilter (not Unity): vertex data, sub-meshes and computed bounds and normals.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles = 0,
        Quads = 2,
        Lines = 3,
        LineStrip = 4
    }

    public class Mesh : Object
    {
        private class SubMesh
        {
            public int[] indices = new int[0];
            public MeshTopology topology = MeshTopology.Triangles;
        }

        private Vector3[] vertexArray = new Vector3[0];
        private Vector3[] normalArray = new Vector3[0];
        private Vector2[] uvArray = new Vector2[0];
        private Color[] colorArray = new Color[0];
        private readonly List<SubMesh> subMeshes = new List<SubMesh> { new SubMesh() };

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true in this stub; in Unity a mesh imported without read/write access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => vertexArray.Length;
        /// <summary>
        /// Always 1 in this stub, since no member here adds a sub-mesh and the count has no setter;
        /// Unity lets callers set subMeshCount to add sub-meshes.
        /// </summary>
        public int subMeshCount => subMeshes.Count;

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set
            {
                Vector3[] source = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && source.Length > 65535)
                {
                    Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with a 16 bit index buffer.");
                    return;
                }

                foreach (SubMesh subMesh in subMeshes)
                {
                    foreach (int index in subMesh.indices)
                    {
                        if (index >= source.Length)
                        {
                            Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                            return;
                        }
                    }
                }

                if (source.Length != vertexArray.Length)
                {
                    Resize(ref normalArray, source.Length);
                    Resize(ref uvArray, source.Length);
                    Resize(ref colorArray, source.Length);
                }

                vertexArray = (Vector3[])source.Clone();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])normalArray.Clone();
            set => SetChannel(ref normalArray, value, "normals");
        }

        public Vector2[] uv
        {
            get => (Vector2[])uvArray.Clone();
            set => SetChannel(ref uvArray, value, "uv");
        }

        public Color[] colors
        {
            get => (Color[])colorArray.Clone();
            set => SetChannel(ref colorArray, value, "colors");
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (SubMesh subMesh in subMeshes)
                {
                    if (subMesh.topology == MeshTopology.Triangles)
                    {
                        all.AddRange(subMesh.indices);
                    }
                }

                return all.ToArray();
            }
            set
            {
                int[] source = value ?? new int[0];
                if (source.Length % 3 != 0)
                {
                    Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                    return;
                }

                if (!IndicesInRange(source))
                {
                    return;
                }

                subMeshes.Clear();
                subMeshes.Add(new SubMesh { indices = (int[])source.Clone() });
                RecalculateBounds();
            }
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }

            int[] source = new int[indices == null ? 0 : indices.Length];
            for (int i = 0; i < source.Length; i++)
            {
                source[i] = indices[i] + baseVertex;
            }

            if (!IndicesInRange(source))
            {
                return;
            }

            subMeshes[submesh].indices = source;
            subMeshes[submesh].topology = topology;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public int[] GetIndices(int submesh)
        {
            return (int[])subMeshes[submesh].indices.Clone();
        }

        public uint GetIndexCount(int submesh)
        {
            return (uint)subMeshes[submesh].indices.Length;
        }

        public MeshTopology GetTopology(int submesh)
        {
            return subMeshes[submesh].topology;
        }

        public void Clear(bool keepVertexLayout = true)
        {
            vertexArray = new Vector3[0];
            normalArray = new Vector3[0];
            uvArray = new Vector2[0];
            colorArray = new Color[0];
            subMeshes.Clear();
            subMeshes.Add(new SubMesh());
            bounds = default(Bounds);
        }

        /// <summary>
        /// Empty here; in Unity it tells the engine the mesh will be updated often, so it can use
        /// dynamic buffers.
        /// </summary>
        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = default(Bounds);
                return;
            }

            Vector3 min = vertexArray[0];
            Vector3 max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }

            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each vertex gets the normalised sum of the (area-weighted) normals of the triangles and quads that use it.
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[vertexArray.Length];
            foreach (SubMesh subMesh in subMeshes)
            {
                int[] idx = subMesh.indices;
                if (subMesh.topology == MeshTopology.Triangles)
                {
                    for (int i = 0; i + 2 < idx.Length; i += 3)
                    {
                        AddFaceNormal(sums, idx[i], idx[i + 1], idx[i + 2]);
                    }
                }
                else if (subMesh.topology == MeshTopology.Quads)
                {
                    for (int i = 0; i + 3 < idx.Length; i += 4)
                    {
                        AddFaceNormal(sums, idx[i], idx[i + 1], idx[i + 2]);
                        AddFaceNormal(sums, idx[i], idx[i + 2], idx[i + 3]);
                    }
                }
            }

            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }

            normalArray = sums;
        }

        private void AddFaceNormal(Vector3[] sums, int a, int b, int c)
        {
            Vector3 n = Vector3.Cross(vertexArray[b] - vertexArray[a], vertexArray[c] - vertexArray[a]);
            sums[a] += n;
            sums[b] += n;
            sums[c] += n;
        }

        private bool IndicesInRange(int[] indices)
        {
            foreach (int index in indices)
            {
                if (index < 0 || index >= vertexArray.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return false;
                }
            }

            return true;
        }

        private void SetChannel<T>(ref T[] channel, T[] value, string channelName)
        {
            T[] source = value ?? new T[0];
            if (source.Length != 0 && source.Length != vertexArray.Length)
            {
                Debug.LogError("Mesh." + channelName + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }

            channel = source.Length == 0 ? new T[0] : (T[])source.Clone();
        }

        private static void Resize<T>(ref T[] channel, int length)
        {
            if (channel.Length != 0)
            {
                Array.Resize(ref channel, length);
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
