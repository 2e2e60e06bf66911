/*
 * Defines immutable records for model invocation: one describes a single streamed chunk, and the
 * other holds the text and thinking output of a finished stream.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>
/// Only the first five values are required. Every later one defaults to null, so a plain chunk can
/// leave out usage, evidence and model details.
/// </summary>
public sealed record InvokeModelChunk(
    string Delta,
    bool IsFinal,
    long? UsageTokens,
    string? Error,
    string Phase,
    string? Finish = null,
    bool? Retryable = null,
    double? TaskTimeoutSec = null,
    string? RequestId = null,
    ModelUsage? Usage = null,
    IReadOnlyList<string>? AvailableModels = null,
    InvokeEvidence? Evidence = null,
    string? ModelRef = null,
    string? ServedModelRef = null,
    string? RefusedBy = null,
    string? UpstreamCode = null);

/// <summary>
/// Text and Thinking are kept as separate strings. Evidence and RequestId may be null.
/// </summary>
public sealed record StreamedInvokeResult(
    string Text,
    string Thinking,
    InvokeEvidence? Evidence = null,
    string? RequestId = null);
