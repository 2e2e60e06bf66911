namespace Harbor.Agent.Sdk;

/// <summary>A normalized embedding/rerank result for aoe_embed. Exactly one of
/// <see cref="Embeddings"/>/<see cref="Sparse"/> carries the per-input vectors: a dense
/// kind (embed/rerank) fills Embeddings, a sparse kind fills Sparse. Kind is the
/// concrete model type charged (e.g. embedding, embedding_multimodal, rerank).</summary>
public sealed record EmbeddingResult(
    string Kind,
    IReadOnlyList<float[]>? Embeddings,
    IReadOnlyList<SparseVector>? Sparse,
    int Dim,
    int Count,
    ModelUsage? Usage);

/// <summary>Per-modality image pricing snapshot for a model that keeps a
/// paired image price. When supplied it takes precedence over the
/// flat input/output CostTable for image inference. Per-token USD
/// prices; no impact on the token invoke/embed/rerank paths.</summary>
public sealed record ImageRates(decimal? InputRate, decimal ImageInputMultiplier, decimal OutputMultiplier);
