// Stand-in for the host (Unity): JsonUtility, serializing public instance fields the way Unity does, through System.Text.Json.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions CompactOptions = CreateOptions(false);
        private static readonly JsonSerializerOptions PrettyOptions = CreateOptions(true);

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? PrettyOptions : CompactOptions);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            return JsonSerializer.Deserialize<T>(json, CompactOptions);
        }

        private static JsonSerializerOptions CreateOptions(bool prettyPrint)
        {
            DefaultJsonTypeInfoResolver resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(KeepUnityFieldsOnly);
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                TypeInfoResolver = resolver,
                IncludeFields = true,
                WriteIndented = prettyPrint,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            };
            options.MakeReadOnly();
            return options;
        }

        private static void KeepUnityFieldsOnly(JsonTypeInfo typeInfo)
        {
            if (typeInfo.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }
            for (int i = typeInfo.Properties.Count - 1; i >= 0; i--)
            {
                // IncludeFields brings in public fields only, so a private field marked
                // [SerializeField] never reaches this check and is not written, unlike Unity's
                // JsonUtility, which writes it.
                FieldInfo field = typeInfo.Properties[i].AttributeProvider as FieldInfo;
                if (field == null || !IsUnitySerializedField(field))
                {
                    typeInfo.Properties.RemoveAt(i);
                }
            }
        }

        private static bool IsUnitySerializedField(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false))
            {
                return false;
            }
            Type type = field.FieldType;
            if (type.IsArray)
            {
                type = type.GetElementType();
            }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                type = type.GetGenericArguments()[0];
            }
            // Nested classes are written only when marked [Serializable].
            if (type.IsClass && type != typeof(string) && !type.IsDefined(typeof(SerializableAttribute), false))
            {
                return false;
            }
            return true;
        }
    }
}
