/*
 * Holds the image model catalog, queue-depth, usage and part records, plus a buffered result
 * wrapper. ImageResult.Read keeps a cloned "response" element and parses "usage" with Wire.Json.
 * B64Images later pulls base64 strings from that response's "data" array. ImagePart.FromBytes
 * base64-encodes raw bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Harbor.Agent.Sdk;

/// <summary>Catalog row describing one image model.</summary>
public sealed record ImageModelInfo(
	string ModelRef,
	string Name,
	string ModelName,
	string Description,
	bool SupportsEditing,
	ImageRates Rates)
{
	public bool SecretAllowed { get; init; }
	public bool IsLocal { get; init; }
	public int? MaxRefImages { get; init; }
	public bool SupportsTransparent { get; init; }
}

/// <summary>Queue depth for one image model; <c>null</c> when no queue data is available.</summary>
public sealed record ModelQueueInfo(
	string ModelRef,
	string Kind,
	bool Local,
	string NodeClass,
	QueueSnapshot? Queue);

/// <summary>Per-model image-generation lane depth.</summary>
public sealed record QueueSnapshot(
	int Queued,
	int Inflight,
	double Concurrency,
	double? AvgSec,
	double? EstimatedWaitSec);

/// <summary>Image usage fields reported for a generation request.</summary>
public sealed record ImageUsage(
	long TextInput = 0,
	long ImageInput = 0,
	long Output = 0,
	long Charged = 0,
	string? ModelRef = null,
	bool Local = false,
	bool Estimated = false);

/// <summary>Buffered image result.</summary>
public sealed class ImageResult
{
	public required JsonElement Response { get; init; }
	public ImageUsage? Usage { get; init; }

	/// <summary>
	/// Recomputed on every access, building a new list each time. Items without a string b64_json
	/// are skipped, so the count can be smaller than the length of data.
	/// </summary>
	public IReadOnlyList<string> B64Images
	{
		get
		{
			// Any other shape, such as a non-object response, no data, or data that is not an
			// array, yields an empty list instead of throwing.
			if (Response.ValueKind != JsonValueKind.Object
				|| !Response.TryGetProperty("data", out var data)
				|| data.ValueKind != JsonValueKind.Array)
				return [];
			var images = new List<string>();
			foreach (var item in data.EnumerateArray())
				if (item.ValueKind == JsonValueKind.Object
					&& item.TryGetProperty("b64_json", out var value)
					&& value.ValueKind == JsonValueKind.String)
					images.Add(value.GetString()!);
			return images;
		}
	}

	internal static ImageResult Read(JsonElement payload)
	{
		// Clone gives an element that stays valid apart from the document owning payload. A
		// missing response or a non-object payload becomes an empty object.
		var response = payload.ValueKind == JsonValueKind.Object
			&& payload.TryGetProperty("response", out var value)
			? value.Clone()
			: JsonSerializer.Deserialize<JsonElement>("{}");
		// Usage stays null unless usage is a JSON object; record defaults fill any fields it
		// lacks.
		ImageUsage? usage = payload.ValueKind == JsonValueKind.Object
			&& payload.TryGetProperty("usage", out var raw)
			&& raw.ValueKind == JsonValueKind.Object
			? JsonSerializer.Deserialize<ImageUsage>(raw, Wire.Json)
			: null;
		return new ImageResult { Response = response, Usage = usage };
	}
}

/// <summary>Ready-to-encode image bytes and media type for image parts.</summary>
public sealed record ImagePart(string MimeType, string Data, string? FileName = null)
{
	/// <summary>
	/// For example, bytes 01 02 03 become Data "AQID".
	/// </summary>
	public static ImagePart FromBytes(string mimeType, ReadOnlySpan<byte> bytes, string? fileName = null)
		=> new(mimeType, Convert.ToBase64String(bytes), fileName);
}
