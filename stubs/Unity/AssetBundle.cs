// Stand-in of Unity for building/testing IndirectRendering off Unity: an AssetBundle here is a ZIP
// archive of shader sources; *.compute entries become ComputeShaders named after the file, and
// *.shader entries become Shaders named by their Shader "..." line.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();

        /// <summary>Null, with an error logged, when the bytes are not a readable archive.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            try
            {
                using var archive = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
                foreach (var entry in archive.Entries)
                {
                    var extension = Path.GetExtension(entry.Name).ToLowerInvariant();
                    if (extension != ".compute" && extension != ".shader") continue;
                    using var reader = new StreamReader(entry.Open());
                    var source = reader.ReadToEnd();
                    bundle.assets.Add(extension == ".compute"
                        ? ComputeShader.FromSource(Path.GetFileNameWithoutExtension(entry.Name), source)
                        : (Object)Shader.FromSource(source));
                }
            }
            catch (InvalidDataException exception)
            {
                Debug.LogError("Unable to read data for AssetBundle from memory: " + exception.Message);
                return null;
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(asset => asset).ToArray();
    }
}
