#nullable enable
#pragma warning disable CS0618

namespace Allalin.Core
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.3008")]
    [JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy=JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializableAttribute(typeof(SyncFilterSettings.Document))]
    internal sealed class SyncFilterDocumentContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
    
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new() { PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase};

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SyncFilterSettings.Document>? _Document;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>>? _ListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
    
        public SyncFilterDocumentContext() : base(null)
        {
        }
    
        public SyncFilterDocumentContext(JsonSerializerOptions options) : base(options)
        {
        }
    
        /// <summary>The default <see cref="JsonSerializerContext" /> associated with a default <see cref="JsonSerializerOptions" /> instance.</summary>
        public static SyncFilterDocumentContext Default { get; } = new SyncFilterDocumentContext(new JsonSerializerOptions(s_defaultOptions));

        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }
    
            jsonTypeInfo = null!;
            return false;
        }
    
        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }
    
            return null;
        }
    
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter is null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }
    
            return converter;
        }
        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? info);
            return info;
        }
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool)) return Create_Boolean(options);
            if (type == typeof(bool?)) return Create_NullableBoolean(options);
            if (type == typeof(SyncFilterSettings.Document)) return Create_Document(options);
            if (type == typeof(global::System.Collections.Generic.List<string>)) return Create_ListString(options);
            if (type == typeof(int)) return Create_Int32(options);
            if (type == typeof(string)) return Create_String(options);
            return null;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean { get => _Boolean ?? (_Boolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool)))!; }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool>(options, JsonMetadataServices.BooleanConverter);
    
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean { get => _NullableBoolean ?? (_NullableBoolean = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?)))!; }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out JsonTypeInfo<bool?> jsonTypeInfo))
            {
                JsonConverter<bool?> converter = (JsonConverter<bool?>)JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
    
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SyncFilterSettings.Document> Document { get => _Document ?? (_Document = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SyncFilterSettings.Document>)Options.GetTypeInfo(typeof(SyncFilterSettings.Document)))!; }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<SyncFilterSettings.Document> Create_Document(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<SyncFilterSettings.Document>(options, out JsonTypeInfo<SyncFilterSettings.Document> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<SyncFilterSettings.Document>
                {
                    ObjectCreator = () => new SyncFilterSettings.Document(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => DocumentPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetConstructor(InstanceMemberBindingFlags, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = DocumentSerializeHandler
                };
    
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<SyncFilterSettings.Document>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] DocumentPropInit(JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];
    
            var info0 = new JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).Version,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).Version = value! ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            var info1 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).Exclude,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).Exclude = value! ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Exclude",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("Exclude", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>?>(options, info1);
            var info2 = new JsonPropertyInfoValues<global::System.Collections.Generic.List<string>?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).Include,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).Include = value! ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Include",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("Include", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.List<string>), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>?>(options, info2);
            var info3 = new JsonPropertyInfoValues<bool?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).UseBuiltInExclusions,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).UseBuiltInExclusions = value! ,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UseBuiltInExclusions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("UseBuiltInExclusions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info3);
            var info4 = new JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).Deletions,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).Deletions = value! ,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Deletions",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("Deletions", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
            var info5 = new JsonPropertyInfoValues<string?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).Conflicts,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).Conflicts = value! ,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Conflicts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("Conflicts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);
            var info6 = new JsonPropertyInfoValues<bool?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(SyncFilterSettings.Document),
                Converter = null,
                Getter = static obj => ((SyncFilterSettings.Document)obj).DetectRenames,
                Setter = static (obj, value) => ((SyncFilterSettings.Document)obj).DetectRenames = value! ,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DetectRenames",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(SyncFilterSettings.Document).GetProperty("DetectRenames", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info6);
            return properties;
        }
        private void DocumentSerializeHandler(Utf8JsonWriter writer, SyncFilterSettings.Document? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
    
            writer.WriteStartObject();
    
            writer.WriteNumber(PropName_version, value.Version);
    
            writer.WritePropertyName(PropName_exclude);
            ListStringSerializeHandler(writer, value.Exclude);
            writer.WritePropertyName(PropName_include);
            ListStringSerializeHandler(writer, value.Include);
            writer.WritePropertyName(PropName_useBuiltInExclusions);
            JsonSerializer.Serialize(writer, value.UseBuiltInExclusions, NullableBoolean);
    
            if (value.Deletions != null)
            {
                writer.WriteString(PropName_deletions, value.Deletions);
            }
    
            if (value.Conflicts != null)
            {
                writer.WriteString(PropName_conflicts, value.Conflicts);
            }
    
            if (value.DetectRenames.HasValue)
            {
                writer.WritePropertyName(PropName_detectRenames);
                JsonSerializer.Serialize(writer, value.DetectRenames, NullableBoolean);
            }
    
            writer.WriteEndObject();
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> ListString { get => _ListString ?? (_ListString = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<string>)))!; }
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<string>> Create_ListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.List<string>> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<global::System.Collections.Generic.List<string>>
                {
                    ObjectCreator = () => new global::System.Collections.Generic.List<string>(),
                    SerializeHandler = ListStringSerializeHandler
                };
    
                jsonTypeInfo = JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.List<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                writer.WriteStringValue(value[i]!);
            }
    
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32 { get => _Int32 ?? (_Int32 = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int)))!; }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
    
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> String { get => _String ?? (_String = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string)))!; }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
    
            }
    
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
            global::System.Reflection.BindingFlags.Instance |
            global::System.Reflection.BindingFlags.Public |
            global::System.Reflection.BindingFlags.NonPublic;
    
        private static readonly global::System.Text.Json.JsonEncodedText PropName_version = global::System.Text.Json.JsonEncodedText.Encode("version");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_exclude = global::System.Text.Json.JsonEncodedText.Encode("exclude");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_include = global::System.Text.Json.JsonEncodedText.Encode("include");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_useBuiltInExclusions = global::System.Text.Json.JsonEncodedText.Encode("useBuiltInExclusions");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_deletions = global::System.Text.Json.JsonEncodedText.Encode("deletions");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_conflicts = global::System.Text.Json.JsonEncodedText.Encode("conflicts");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_detectRenames = global::System.Text.Json.JsonEncodedText.Encode("detectRenames");
    }
}
#pragma warning restore CS0618
#nullable restore
