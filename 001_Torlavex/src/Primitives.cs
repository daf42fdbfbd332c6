/*
 * Unity's primitive shapes as the game uses them: a shared mesh per shape, made once, and a named
 * primitive object drawn with a given material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Torlavex
{
    public static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>The shared mesh of a primitive shape, taken once from a throwaway primitive.</summary>
        public static Mesh Mesh(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out var mesh) && mesh != null) return mesh;
            var made = GameObject.CreatePrimitive(type);
            mesh = made.GetComponent<MeshFilter>()?.sharedMesh;
            Object.Destroy(made);
            meshes[type] = mesh;
            return mesh;
        }

        /// <summary>A primitive object with a name, drawn with the given material.</summary>
        public static GameObject Create(PrimitiveType type, string name, Material material)
        {
            var made = GameObject.CreatePrimitive(type);
            made.name = name;
            var renderer = made.GetComponent<MeshRenderer>();
            if (renderer != null) renderer.sharedMaterial = material;
            return made;
        }
    }
}
