namespace Harbor.Agent.Sdk;

/// <summary>Args for the <c>image.edit</c> tool (§22): string <paramref name="Fields"/> plus one-or-more <paramref name="Images"/> and an optional single <see cref="Mask"/> part.</summary>
public sealed record ImageEditRequest(IReadOnlyDictionary<string, string> Fields, IReadOnlyList<ImagePart> Images, ImagePart? Mask = null);
