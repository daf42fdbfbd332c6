// Stands in for the glTFast package (com.unity.cloud.gltfast). Not the package; only what Torlavex calls.
// No glTF loader is rebuilt: Load reports failure and the importer holds no meshes or textures.
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace GLTFast.Schema
{
    public static class Sampler
    {
        public enum MinFilterMode { None = 0, Nearest = 9728, Linear = 9729, NearestMipmapNearest = 9984, LinearMipmapNearest = 9985, NearestMipmapLinear = 9986, LinearMipmapLinear = 9987 }
    }
}

namespace GLTFast
{
    public class ImportSettings
    {
        public bool GenerateMipMaps;
        public bool TexturesReadable;
        public int AnisotropicFilterLevel = 1;
        public Schema.Sampler.MinFilterMode DefaultMinFilterMode = Schema.Sampler.MinFilterMode.Linear;
    }

    public class GltfImport : IDisposable
    {
        public GltfImport(Loading.IDownloadProvider downloadProvider = null, Materials.IMaterialGenerator materialGenerator = null) { }

        public Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
            => Task.FromResult(false);

        public Mesh[] GetMeshes() => null;
        public Texture2D GetTexture(int index = 0) => null;
        public void Dispose() { }
    }
}

namespace GLTFast.Loading
{
    public interface IDownloadProvider { }
}

namespace GLTFast.Materials
{
    public interface IMaterialGenerator { }
}
