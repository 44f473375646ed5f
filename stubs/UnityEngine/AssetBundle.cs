// Stand-in for Unity's AssetBundle: reads the pack's placeholder bundles, plain text files that
// list each asset by type and path. Format, one asset a line, indented lines belonging to it:
//   Material <path>            then "  <property> <float>" or "  <property> <r> <g> <b> <a>"
//   Mesh|Sprite|Texture2D <path>
//   GameObject <path>          then one line per object, two spaces deeper per level:
//     <name> : <Component>(<field>=<value>; ...) <Component> ...
// Component types are full names or UnityEngine/RoR2/global names; a value is a number, a bool,
// an enum name, a string, or the path of an asset in the same bundle (comma-separated for arrays).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
        public T[] LoadAllAssets<T>() where T : Object => assets.Values.OfType<T>().ToArray();

        /// <summary>
        /// Parses the plain-text listing described above rather than Unity's binary bundle format.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null) return null;
            var lines = new StreamReader(stream).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).ToList();
            var bundle = new AssetBundle();
            var prefabs = new List<(GameObject, List<string>)>();
            GameObject.buildingAssets = true;
            try
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    var head = lines[i].Split(new[] { ' ' }, 2);
                    var body = new List<string>();
                    while (i + 1 < lines.Count && lines[i + 1].StartsWith(" ")) body.Add(lines[++i]);
                    var assetName = Path.GetFileNameWithoutExtension(head[1].Replace('\\', '/'));
                    Object asset;
                    // Meshes, textures and sprites are blank placeholders (sprites are 4x4), and
                    // nothing beyond the type line is read for them, where Unity loads the stored
                    // data.
                    switch (head[0])
                    {
                        case "Material":
                            asset = ReadMaterial(body);
                            break;
                        case "Mesh":
                            asset = new Mesh();
                            break;
                        case "Texture2D":
                            asset = new Texture2D(4, 4);
                            break;
                        case "Sprite":
                            asset = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
                            break;
                        case "GameObject":
                            var root = new GameObject(assetName);
                            prefabs.Add((root, body));
                            asset = root;
                            break;
                        default:
                            throw new InvalidDataException("Unknown asset type " + head[0]);
                    }
                    asset.name = assetName;
                    // Assets are keyed by the path exactly as it is written in the file, so
                    // LoadAsset finds an asset only by that exact string, while Unity also accepts
                    // an asset's bare file name.
                    bundle.assets[head[1]] = asset;
                }
                foreach (var prefab in prefabs) bundle.ReadHierarchy(prefab.Item1, prefab.Item2);
            }
            finally
            {
                GameObject.buildingAssets = false;
            }
            return bundle;
        }

        private static Material ReadMaterial(List<string> body)
        {
            var material = new Material((Shader)null);
            foreach (var line in body)
            {
                var parts = line.Trim().Split(' ');
                var numbers = parts.Skip(1).Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                if (numbers.Length == 1) material.SetFloat(parts[0], numbers[0]);
                else material.SetColor(parts[0], new Color(numbers[0], numbers[1], numbers[2], numbers[3]));
            }
            return material;
        }

        private static readonly Regex componentPattern = new Regex(@"([\w.]+)(?:\(([^)]*)\))?");

        private void ReadHierarchy(GameObject root, List<string> body)
        {
            var parents = new List<GameObject>();
            foreach (var line in body)
            {
                int depth = (line.Length - line.TrimStart().Length) / 2 - 1;
                var parts = line.Trim().Split(new[] { " : " }, 2, StringSplitOptions.None);
                var gameObject = depth == 0 ? root : new GameObject(parts[0]);
                if (depth > 0) gameObject.transform.SetParent(parents[depth - 1].transform);
                parents.RemoveRange(depth, parents.Count - depth);
                parents.Add(gameObject);
                if (parts.Length < 2) continue;
                foreach (Match match in componentPattern.Matches(parts[1]))
                {
                    var component = gameObject.AddComponent(FindType(match.Groups[1].Value));
                    if (!match.Groups[2].Success) continue;
                    foreach (var assignment in match.Groups[2].Value.Split(';'))
                    {
                        var pair = assignment.Split(new[] { '=' }, 2);
                        SetMember(component, pair[0].Trim(), pair[1].Trim());
                    }
                }
            }
        }

        private static Type FindType(string name)
        {
            var candidates = new[] { name, "UnityEngine." + name, "RoR2." + name };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var candidate in candidates)
                {
                    var type = assembly.GetType(candidate);
                    if (type != null && typeof(Component).IsAssignableFrom(type)) return type;
                }
            }
            throw new InvalidDataException("Unknown component type " + name);
        }

        private void SetMember(Component component, string member, string text)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(member, flags | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    field.SetValue(component, Convert(text, field.FieldType));
                    return;
                }
                var property = type.GetProperty(member, flags | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    property.SetValue(component, Convert(text, property.PropertyType));
                    return;
                }
            }
            throw new InvalidDataException($"{component.GetType().Name} has no member {member}");
        }

        private object Convert(string text, Type type)
        {
            if (type.IsArray)
            {
                var items = text.Split(',').Select(t => Convert(t.Trim(), type.GetElementType())).ToArray();
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type)) return assets.TryGetValue(text, out var asset) ? asset : throw new InvalidDataException("No asset " + text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(string)) return text;
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
