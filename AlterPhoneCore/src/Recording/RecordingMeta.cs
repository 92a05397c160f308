/*
 * Immutable description of one recorded call, which ToJson serializes with the default serializer
 * options.
 */
using System.Text.Json;

namespace AlterPhone.Core.Recording;

/// <summary>
/// Сведения о записи разговора.
/// </summary>
public sealed record RecordingMeta(
    string CallId,
    string Account,
    string Direction,
    string Number,
    string Name,
    DateTime StartedAt,
    int DurationSeconds,
    string Codec)
{
    public string ToJson() => JsonSerializer.Serialize(this);
}
