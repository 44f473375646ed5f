/*
 * Shared helpers for building skins. ClonePrefab keeps inactive, persistent copies of prefabs
 * under one hidden holder, and RemoveClone trims the "(Clone)" suffix when such a copy is
 * instantiated again. The With helpers add and configure components in a chain. The ThrowIf checks
 * raise an ElementException carrying an entry index, which TryCatchThrow wraps in a FieldException
 * labelled with the section name.
 */
using System;
using UnityEngine;

namespace LormeRio_Core
{
    public static class Helpers
    {
        /// <summary>
        /// Created on the first ClonePrefab call. DontDestroyOnLoad keeps it across scene loads,
        /// and because it is inactive, clones parented to it stay inactive and their components do
        /// not wake.
        /// </summary>
        private static GameObject prefabHolder;

        public static GameObject ClonePrefab(this GameObject gameObject)
        {
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("PrefabHolder");
                UnityEngine.Object.DontDestroyOnLoad(prefabHolder);
                prefabHolder.SetActive(false);
            }

            // Instantiate adds a "(Clone)" suffix, which the name assignment below undoes.
            // RemoveClone is added while the copy is inactive, so its Awake runs only on a later
            // activation, such as in an instance made from this copy.
            var clone = UnityEngine.Object.Instantiate(gameObject, prefabHolder.transform);
            clone.AddComponent<RemoveClone>();
            clone.name = gameObject.name;
            return clone;
        }

        /// <summary>
        /// Depth-first search that skips inactive objects and includes the root, returning the
        /// first transform whose name starts with withName. For example, "base" also matches
        /// "baseplate". Returns null when nothing matches.
        /// </summary>
        public static GameObject GetChildGameObject(GameObject fromGameObject, string withName)
        {
            Transform[] ts = fromGameObject.GetComponentsInChildren<Transform>();
            foreach (Transform t in ts)
            {
                if (t.name.StartsWith(withName))
                {
                    return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the child at index and also outputs it, so a chain can continue while keeping a
        /// reference.
        /// </summary>
        public static Transform GetChild(this Transform transform, int index, out Transform child)
        {
            child = transform.GetChild(index);
            return child;
        }

        /// <summary>
        /// Always adds a new component, even if one exists, runs the optional modifier on it, and
        /// returns the GameObject so calls can chain.
        /// </summary>
        public static GameObject WithComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
        {
            var component = gameObject.AddComponent<T>();
            modifier?.Invoke(component);
            return gameObject;
        }

        /// <summary>
        /// Adds and configures the component only when the object exists and has none yet; an
        /// existing component is left as is and the modifier is not run.
        /// </summary>
        public static GameObject WithTryComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
        {
            if (gameObject && !gameObject.GetComponent<T>())
            {
                var component = gameObject.AddComponent<T>();
                modifier?.Invoke(component);
            }
            return gameObject;
        }

        /// <summary>
        /// Throws when the enum value equals the given one; index identifies the entry in the log.
        /// </summary>
        public static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }
            return value;
        }

        /// <summary>
        /// Checks for null and for the upper bound. index is the reported entry number, and
        /// elementIndex is the array position read. The extension overload below uses one number
        /// for both.
        /// </summary>
        public static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            if (array == null || array.Length <= elementIndex)
            {
                throw new ElementException(index, message);
            }
            return array[elementIndex];
        }

        /// <summary>
        /// Returns the value unchanged, so checks can sit inside object initializers.
        /// </summary>
        public static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            if (value == null)
            {
                throw new ElementException(index, message);
            }
            return value;
        }

        public static T ThrowIfNull<T>(this T value, int index, string message) where T : class => ThrowIfNull(index, message, value);

        public static T ThrowIfOutOfBounds<T>(this T[] array, int index, string message) where T : class => ThrowIfOutOfBounds(index, message, array, index);

        /// <summary>
        /// Any exception from action becomes a FieldException whose message is the section label
        /// and whose InnerException is the original, for example an ElementException.
        /// </summary>
        public static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                throw new FieldException(message, ex);
            }
        }
    }

    public class RemoveClone : MonoBehaviour
    {
        public void Awake()
        {
            // Removes the last seven characters, the length of "(Clone)", so "TailAddon(Clone)"
            // becomes "TailAddon". It expects the name to end with that suffix; a shorter name
            // makes Substring throw.
            this.name = this.name.Substring(0, this.name.Length - "(Clone)".Length);
        }
    }

    public class FieldException : Exception
    {
        public FieldException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ElementException : Exception
    {
        /// <summary>
        /// The entry's position within the failing section, logged by the plugin alongside the
        /// section label.
        /// </summary>
        public int Index { get; }

        public ElementException(int index, string message) : base(message)
        {
            Index = index;
        }
    }
}
