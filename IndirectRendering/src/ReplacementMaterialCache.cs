/*
 * Creates and caches one copy of a source material per replacement shader, copying over matching
 * properties and enabled keywords; Clear destroys every copy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IndirectRendering
{
    internal sealed class ReplacementMaterialCache
    {
        private readonly Dictionary<(Material Source, Shader Shader), Material> replacementBySourceAndShader = new Dictionary<(Material Source, Shader Shader), Material>();

        internal Material Get(Material source, Shader shader)
        {
            // A cached copy that has been destroyed fails Unity's bool check, so it is rebuilt and
            // its entry overwritten.
            if (replacementBySourceAndShader.TryGetValue((source, shader), out Material material) && material)
                return material;
            material = new Material(shader)
            {
                name = source.name + " (" + shader.name + ")",
                hideFlags = HideFlags.HideAndDontSave,
                enableInstancing = true
            };
            material.CopyMatchingPropertiesFromMaterial(source);
            // Keywords are copied by name so the copy enables the same set as the source.
            foreach (string keyword in source.shaderKeywords)
                material.EnableKeyword(keyword);
            replacementBySourceAndShader[(source, shader)] = material;
            return material;
        }

        /// <summary>
        /// Materials returned by Get are destroyed here and must not be used afterwards.
        /// </summary>
        internal void Clear()
        {
            foreach (Material material in replacementBySourceAndShader.Values)
                if (material)
                    Object.Destroy(material);
            replacementBySourceAndShader.Clear();
        }
    }
}
