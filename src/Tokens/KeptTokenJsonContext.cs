using System.Text.Json.Serialization;

namespace Jalronor.Sdk.Desktop.OAuth.Tokens;

/// <summary>Writes and reads a <see cref="KeptToken"/> as the JSON kept in the secret store.</summary>
[JsonSerializable(typeof(KeptToken))]
internal sealed partial class KeptTokenJsonContext : JsonSerializerContext;
