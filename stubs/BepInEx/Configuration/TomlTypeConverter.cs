// Stand-in for BepInEx.Configuration: TomlTypeConverter, the text form of setting values in .cfg
// files. bool "true"/"false"; numbers invariant culture; enums by name ("A, B" for flags); strings
// with \ \n \r \t escaped; Color as hex RRGGBBAA; Vector2/3/4 and Quaternion as {"x":..,"y":..};
// KeyboardShortcut as "Main + Modifier + ...".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>How one type is written to and read from a .cfg value.</summary>
    public partial class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static partial class TomlTypeConverter
    {
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter
            {
                ConvertToString = (obj, type) => Escape((string)obj),
                ConvertToObject = (str, type) => Unescape(Unquote(str)),
            },
            [typeof(bool)] = new TypeConverter
            {
                ConvertToString = (obj, type) => (bool)obj ? "true" : "false",
                ConvertToObject = (str, type) => bool.Parse(str.Trim()),
            },
            [typeof(byte)] = Number(), [typeof(sbyte)] = Number(), [typeof(short)] = Number(), [typeof(ushort)] = Number(),
            [typeof(int)] = Number(), [typeof(uint)] = Number(), [typeof(long)] = Number(), [typeof(ulong)] = Number(),
            [typeof(float)] = Number(), [typeof(double)] = Number(), [typeof(decimal)] = Number(),
            [typeof(Color)] = new TypeConverter
            {
                ConvertToString = (obj, type) => ColorToHex((Color)obj),
                ConvertToObject = (str, type) => HexToColor(str),
            },
            [typeof(Vector2)] = new TypeConverter
            {
                ConvertToString = (obj, type) => { var v = (Vector2)obj; return Json(("x", v.x), ("y", v.y)); },
                ConvertToObject = (str, type) => new Vector2(Component(str, "x"), Component(str, "y")),
            },
            [typeof(Vector3)] = new TypeConverter
            {
                ConvertToString = (obj, type) => { var v = (Vector3)obj; return Json(("x", v.x), ("y", v.y), ("z", v.z)); },
                ConvertToObject = (str, type) => new Vector3(Component(str, "x"), Component(str, "y"), Component(str, "z")),
            },
            [typeof(Vector4)] = new TypeConverter
            {
                ConvertToString = (obj, type) => { var v = (Vector4)obj; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                ConvertToObject = (str, type) => new Vector4(Component(str, "x"), Component(str, "y"), Component(str, "z"), Component(str, "w")),
            },
            [typeof(Quaternion)] = new TypeConverter
            {
                ConvertToString = (obj, type) => { var v = (Quaternion)obj; return Json(("x", v.x), ("y", v.y), ("z", v.z), ("w", v.w)); },
                ConvertToObject = (str, type) => new Quaternion(Component(str, "x"), Component(str, "y"), Component(str, "z"), Component(str, "w")),
            },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (obj, type) => ((KeyboardShortcut)obj).Serialize(),
                ConvertToObject = (str, type) => KeyboardShortcut.Deserialize(str),
            },
        };

        private static readonly TypeConverter EnumConverter = new TypeConverter
        {
            ConvertToString = (obj, type) => obj.ToString(),
            ConvertToObject = (str, type) => Enum.Parse(type, str.Trim(), true),
        };

        public static string ConvertToString(object value, Type valueType)
        {
            var converter = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return converter.ConvertToString(value, valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        public static object ConvertToValue(string value, Type valueType)
        {
            var converter = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return converter.ConvertToObject(value, valueType);
        }

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return EnumConverter;
            lock (Converters) return Converters.TryGetValue(valueType, out var converter) ? converter : null;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        public static IEnumerable<Type> GetSupportedTypes() { lock (Converters) return Converters.Keys.ToList(); }

        private static TypeConverter Number() => new TypeConverter
        {
            ConvertToString = (obj, type) => ((IFormattable)obj).ToString(null, CultureInfo.InvariantCulture),
            ConvertToObject = (str, type) => Convert.ChangeType(str.Trim(), type, CultureInfo.InvariantCulture),
        };

        private static string ColorToHex(Color c)
        {
            static int Channel(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
            return Channel(c.r).ToString("X2") + Channel(c.g).ToString("X2") + Channel(c.b).ToString("X2") + Channel(c.a).ToString("X2");
        }

        // RRGGBB or RRGGBBAA, with or without a leading '#'; alpha defaults to opaque.
        private static Color HexToColor(string text)
        {
            string hex = text.Trim().TrimStart('#');
            if ((hex.Length != 6 && hex.Length != 8) || !hex.All(Uri.IsHexDigit))
                throw new FormatException("Invalid color string, expected hex RRGGBBAA: " + text);
            float Channel(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) / 255f;
            return new Color(Channel(0), Channel(1), Channel(2), hex.Length == 8 ? Channel(3) : 1f);
        }

        private static string Json(params (string Name, float Value)[] components)
            => "{" + string.Join(",", components.Select(c => "\"" + c.Name + "\":" + Float(c.Value))) + "}";

        // Whole numbers keep a ".0" so the text reads as a float, like a JSON writer would write it.
        private static string Float(float value)
        {
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            return float.IsFinite(value) && text.IndexOfAny(new[] { '.', 'E', 'e' }) < 0 ? text + ".0" : text;
        }

        private static float Component(string text, string name)
        {
            var match = Regex.Match(text, "\"" + name + "\"\\s*:\\s*([-+0-9.eE]+|NaN|-?Infinity)");
            // A missing component throws here, while BepInEx reads vectors with Unity's
            // JsonUtility, which leaves a missing field at zero.
            if (!match.Success) throw new FormatException("Missing \"" + name + "\" in " + text);
            return (float)double.Parse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Unquote(string text)
        {
            text = text.Trim();
            return text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new StringBuilder(text.Length + 8);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // Only the escapes Escape writes are undone; any other backslash stays as typed (a hand-written
        // Windows path keeps its single backslashes).
        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    char next = text[i + 1];
                    string replacement = next switch { '\\' => "\\", 'n' => "\n", 'r' => "\r", 't' => "\t", _ => null };
                    if (replacement != null)
                    {
                        sb.Append(replacement);
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
