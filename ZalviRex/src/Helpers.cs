using RoR2;
using System;
using System.Linq;
using UnityEngine;
using MonoMod.RuntimeDetour;

namespace ZalviRex
{
    public static class Helpers
    {
        /// <summary>
        /// Clones a prefab under an inactive holder object, attaches a <see cref="RemoveClone"/> component and returns the clone
        /// </summary>
        public static GameObject ClonePrefab(GameObject gameObject)
        {
            // One holder per session; DontDestroyOnLoad keeps the clones alive across scene loads.
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("PrefabHolder");
                GameObject.DontDestroyOnLoad(prefabHolder);
                // The holder is inactive, so clones never appear in the scene and their Awake,
                // including RemoveClone, does not run while stored.
                prefabHolder.SetActive(false);
            }

            var clone = GameObject.Instantiate(gameObject, prefabHolder.transform);
            clone.AddComponent<RemoveClone>();
            // Instantiate appends "(Clone)"; the source name is restored so skin lookups by name
            // still match.
            clone.name = gameObject.name;
            return clone;
        }
        private static GameObject prefabHolder;

        public static GameObject GetChildGameObject(GameObject fromGameObject, string withName)
        {
            // Without the includeInactive argument, inactive children are skipped.
            var allChildren = fromGameObject.GetComponentsInChildren<Transform>();
            foreach (var item in allChildren)
            {
                // Prefix match: "ROOT" also matches "ROOT_Extra", and the first hit in hierarchy
                // order is returned.
                if (item.name.StartsWith(withName)) return item.gameObject;
            }
            return null;
        }
        /// <summary>
        /// Returns the same transform as referenced transform parameter <b>(out Transform child)</b>
        /// </summary>
        public static Transform GetChild(this Transform transform, int index, out Transform child)
        {
            return child = transform.GetChild(index);
        }

        /// <summary>
        /// Lets us avoid separately creating and adding a composent when the only thing we 
        /// need from it is a field reference
        /// </summary>
        public static GameObject WithComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
        {
            var component = gameObject.AddComponent<T>();
            modifier?.Invoke(component);
            return gameObject;
        }

        /// <summary>
        /// Tries lets us avoid separately creating and adding a composent when the only thing we 
        /// need from it is a field reference. Has a check for if the object already has a component of that type
        /// </summary>
        public static GameObject WithTryComponent<T>(this GameObject gameObject, Action<T> modifier = null) where T : Component
        {
            if (gameObject && !gameObject.GetComponent<T>())
            {
                var component = gameObject.AddComponent<T>();
                modifier?.Invoke(component);
                return gameObject;
            }
            return gameObject;
        }

        public static T ThrowIfEquals<T>(int index, string message, T value, T expected) where T : Enum
        {
            // Equals on the boxed enum compares values, so any member equal to expected throws.
            if (value.Equals(expected))
            {
                throw new ElementException(index, message);
            }

            return value;
        }

        public static T ThrowIfOutOfBounds<T>(int index, string message, T[] array, int elementIndex) where T : class
        {
            // Returns the requested element, which may itself be null; only a null array or too
            // short a length throws.
            if (array == null || array.Length <= elementIndex)
            {
                throw new ElementException(index, message);
            }

            return array[elementIndex];
        }

        public static T ThrowIfNull<T>(int index, string message, T value) where T : class
        {
            if (value == null)
            {
                throw new ElementException(index, message);
            }

            return value;
        }

        /// <summary>
        /// Any exception from the action, including an ElementException, is rethrown wrapped, with
        /// message naming the field being set.
        /// </summary>
        public static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }
    }

    public class RemoveClone : MonoBehaviour
    {
        /// <summary>
        /// Runs when a copy of a stored clone becomes active. It strips the last seven characters,
        /// e.g. "HuntNeo_Outfit(Clone)" (21 chars) becomes "HuntNeo_Outfit" (14).
        /// </summary>
        public void Awake()
        {
            string name = this.name;
            string suffixToRemove = "(Clone)";
            int chopLength = name.Length - suffixToRemove.Length;
            this.name = name.Substring(0, chopLength);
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
        /// Position of the failing entry within the array being built.
        /// </summary>
        public int Index { get; }

        public ElementException(int index, string message) : base(message)
        {
            Index = index;
        }
    }
}
