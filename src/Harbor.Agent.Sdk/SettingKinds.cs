namespace Harbor.Agent.Sdk;

/// <summary>
/// Closed set of settings-declaration kinds accepted by team.harbor.v1
/// §5.8.3 / §5.9.3 / §8.2:
///
/// <list type="bullet">
///   <item><see cref="LlmModel"/> / <see cref="ImageModel"/> —
///         harbor renders these as a model picker.</item>
///   <item><see cref="Enum"/> — pick from a fixed set of strings; requires
///         <c>options: string[]</c>.</item>
///   <item><see cref="Int"/> / <see cref="Bool"/> /
///         <see cref="String"/> — scalar primitives; always render
///         as always-populated widgets (§8.2.1, §8.2.2).</item>
/// </list>
/// </summary>
public static class SettingKinds
{
    /// <summary>
    /// The model kinds are hyphenated, unlike the scalar kinds.
    /// </summary>
    public const string LlmModel = "llm-model";
    public const string ImageModel = "image-model";
    public const string Enum = "enum";
    public const string Int = "int";
    public const string Bool = "bool";
    /// <summary>
    /// Inside this class, the name String refers to this constant, not System.String, so use the
    /// string keyword.
    /// </summary>
    public const string String = "string";
}
