/*
 * Parses a little-endian binary mesh file into per-vertex arrays, named submeshes and, when the
 * skinned flag is set, bone weights, bone paths and bind poses. Load reads the sections in a fixed
 * order (header, vertex count, positions, normals, UVs, skin data, submeshes, bones, bounds) and
 * validates counts and indices as it goes. FindSubmesh and BuildMesh then turn one submesh of a
 * loaded instance into a Unity Mesh.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace Hivekeeper.Modules
{
	// Reader for the .hkmesh mesh format.
	internal sealed class MeshFile
	{
		internal bool skinned;
		internal Vector3[] positions;
		internal Vector3[] normals;
		internal Vector2[] uvs;
		internal BoneWeight[] weights;
		internal string[] submeshNames;
		internal int[][] submeshIndices;
		internal string[] bonePaths;
		internal Matrix4x4[] bindposes;
		internal int rootBone;
		internal Bounds bounds;

		// Throws on any malformed input.
		internal static MeshFile Load(string path)
		{
			using (var reader = new BinaryReader(File.OpenRead(path)))
			{
				byte[] magic = reader.ReadBytes(4);
				if (magic.Length != 4 || magic[0] != 'H' || magic[1] != 'K' || magic[2] != 'M' || magic[3] != '1')
					throw new InvalidDataException("not a .hkmesh file: " + path);

				MeshFile mesh = new MeshFile();
				// Only bit 0 of the flags word is used.
				mesh.skinned = (reader.ReadUInt32() & 1u) != 0u;

				int count = reader.ReadInt32();
				// The vertex count must be 1 to 2,000,000; the same count sizes positions,
				// normals, UVs and weights.
				if (count <= 0 || count > 2000000)
					throw new InvalidDataException("bad vertex count " + count);

				mesh.positions = new Vector3[count];
				for (int i = 0; i < count; ++i)
					mesh.positions[i] = ReadVector3(reader);
				mesh.normals = new Vector3[count];
				for (int i = 0; i < count; ++i)
					mesh.normals[i] = ReadVector3(reader);
				mesh.uvs = new Vector2[count];
				for (int i = 0; i < count; ++i)
					mesh.uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());

				if (mesh.skinned)
				{
					// Skin data stores all bone indices first, four ushorts per vertex, then four
					// float weights per vertex. The initializer reads weight0 to weight3 in that
					// order.
					var indices = new ushort[count * 4];
					for (int i = 0; i < indices.Length; ++i)
						indices[i] = reader.ReadUInt16();
					mesh.weights = new BoneWeight[count];
					for (int i = 0; i < count; ++i)
					{
						mesh.weights[i] = new BoneWeight
						{
							boneIndex0 = indices[i * 4], boneIndex1 = indices[i * 4 + 1],
							boneIndex2 = indices[i * 4 + 2], boneIndex3 = indices[i * 4 + 3],
							weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
							weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
						};
					}
				}

				int submeshCount = reader.ReadInt32();
				if (submeshCount <= 0 || submeshCount > 64)
					throw new InvalidDataException("bad submesh count " + submeshCount);

				mesh.submeshNames = new string[submeshCount];
				mesh.submeshIndices = new int[submeshCount][];
				for (int s = 0; s < submeshCount; ++s)
				{
					mesh.submeshNames[s] = ReadString(reader);
					int indexCount = reader.ReadInt32();
					// An index count of 0 is accepted and gives an empty submesh; otherwise it
					// must be a whole number of triangles.
					if (indexCount < 0 || indexCount % 3 != 0)
						throw new InvalidDataException("bad index count " + indexCount);
					var indices = new int[indexCount];
					for (int i = 0; i < indexCount; ++i)
					{
						indices[i] = reader.ReadInt32();
						if (indices[i] < 0 || indices[i] >= count)
							throw new InvalidDataException("triangle index out of range");
					}
					mesh.submeshIndices[s] = indices;
				}

				if (mesh.skinned)
				{
					int boneCount = reader.ReadInt32();
					if (boneCount <= 0 || boneCount > 1024)
						throw new InvalidDataException("bad bone count " + boneCount);

					mesh.bonePaths = new string[boneCount];
					mesh.bindposes = new Matrix4x4[boneCount];
					for (int b = 0; b < boneCount; ++b)
					{
						mesh.bonePaths[b] = ReadString(reader);
						var matrix = new Matrix4x4();
						for (int row = 0; row < 4; ++row)
							for (int col = 0; col < 4; ++col)
								matrix[row, col] = reader.ReadSingle();
						mesh.bindposes[b] = matrix;
					}
					mesh.rootBone = reader.ReadInt32();
					// An out-of-range root bone falls back to bone 0 instead of failing.
					if (mesh.rootBone < 0 || mesh.rootBone >= boneCount)
						mesh.rootBone = 0;

					// Checked only after the bone count is known, since the weights are read
					// earlier in the file.
					foreach (BoneWeight weight in mesh.weights)
						if (weight.boneIndex0 >= boneCount || weight.boneIndex1 >= boneCount
							|| weight.boneIndex2 >= boneCount || weight.boneIndex3 >= boneCount)
							throw new InvalidDataException("bone index out of range");
				}

				Vector3 center = ReadVector3(reader);
				Vector3 extents = ReadVector3(reader);
				// The file stores half-extents, while Bounds takes the full size, hence the
				// doubling.
				mesh.bounds = new Bounds(center, extents * 2f);
				return mesh;
			}
		}

		private static Vector3 ReadVector3(BinaryReader reader)
		{ return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }

		private static string ReadString(BinaryReader reader)
		{
			int length = reader.ReadInt32();
			if (length < 0 || length > 4096)
				throw new InvalidDataException("bad string length " + length);
			// Lengths are byte counts up to 4096, decoded as UTF-8.
			return Encoding.UTF8.GetString(reader.ReadBytes(length));
		}

		internal int FindSubmesh(string name)
		{ return System.Array.IndexOf(submeshNames, name); }

		// Unity meshes carry one vertex layout, so vertices shared between submeshes
		// are duplicated into each one that uses them.
		internal Mesh BuildMesh(int submesh, string meshName)
		{
			var source = submeshIndices[submesh];
			var remap = new System.Collections.Generic.Dictionary<int, int>();
			var positions = new System.Collections.Generic.List<Vector3>();
			var normals = new System.Collections.Generic.List<Vector3>();
			var uvs = new System.Collections.Generic.List<Vector2>();
			var weights = new System.Collections.Generic.List<BoneWeight>();
			// Example: submesh indices 5, 7, 9, 9, 7, 2 map to new vertices 0, 1, 2, 2, 1, 3,
			// copying only four source vertices.
			var triangles = new int[source.Length];

			for (int i = 0; i < source.Length; ++i)
			{
				int vertex = source[i];
				int mapped;
				if (!remap.TryGetValue(vertex, out mapped))
				{
					mapped = positions.Count;
					remap[vertex] = mapped;
					positions.Add(this.positions[vertex]);
					normals.Add(this.normals[vertex]);
					uvs.Add(this.uvs[vertex]);
					if (skinned)
						weights.Add(this.weights[vertex]);
				}
				triangles[i] = mapped;
			}

			var mesh = new Mesh { name = meshName };
			// Large vertex counts switch the mesh to 32-bit indices; meshes of at most 65535
			// vertices keep the default format.
			if (positions.Count > 65535)
				mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
			mesh.SetVertices(positions);
			mesh.SetNormals(normals);
			mesh.SetUVs(0, uvs);
			if (skinned)
			{
				// Weights were added in the same order as the remapped vertices, so each stays
				// with its vertex.
				mesh.boneWeights = weights.ToArray();
				mesh.bindposes = bindposes;
			}
			mesh.SetTriangles(triangles, 0);
			// Bounds and tangents are computed from this submesh's remapped vertices alone.
			mesh.RecalculateBounds();
			mesh.RecalculateTangents();
			return mesh;
		}
	}
}
