using System.Text.Json.Serialization;

namespace Allalin.Providers;

[JsonSerializable(typeof(S3UploadSession))]
[JsonSerializable(typeof(DriveUploadSession))]
[JsonSerializable(typeof(AzureUploadSession))]
[JsonSerializable(typeof(GcsUploadSession))]
internal sealed partial class UploadSessionJsonContext : JsonSerializerContext;
