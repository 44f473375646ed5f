// Stand-in for Unity's Addressables: the game content's assets by key. The catalog is the
// stand-in game's (RoR2.GameContent); an unknown key fails with an error and a null result.
using RoR2;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;

        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (GameContent.Catalog.TryGetValue(key as string ?? "", out var asset) && asset is TObject result)
            {
                return new AsyncOperationHandle<TObject> { result = result };
            }
            Debug.LogError($"InvalidKeyException: no {typeof(TObject).Name} for key '{key}'");
            return new AsyncOperationHandle<TObject>();
        }
    }
}
