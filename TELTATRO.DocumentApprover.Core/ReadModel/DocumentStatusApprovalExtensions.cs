/*
 * Reads an approved-on-behalf entry back out of a status row's AdditionalInfoJSON. It expects an
 * object under ApprovedOnBehalf with string RecordedBy and RecordedAtUTC fields and optional
 * string Note and OnBehalfOfName fields. Any missing, wrongly typed or unparseable required field
 * gives null rather than an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace TELTATRO.DocumentApprover.Core.ReadModel;

/// <summary>
/// The JSON keys read below come from these parameter names through nameof, so renaming a parameter
/// changes the key that is expected.
/// </summary>
public sealed record ApprovalOnBehalf(
        string? RecordedBy,
        DateTime RecordedAtUTC,
        string? Note,
        string? OnBehalfOfName = null);

public static class DocumentStatusApprovalExtensions
{
    public const string ApprovedOnBehalfKey = "ApprovedOnBehalf";

    public static ApprovalOnBehalf? GetApprovalOnBehalf(this DocumentStatus documentStatus)
    {
        // The null-conditional access makes a null status row return null instead of throwing.
        var json = documentStatus?.AdditionalInfoJSON;
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var document = JsonDocument.Parse(json);

            // A JSON array, string or number at the root is treated as having no entry.
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;

            if (!document.RootElement.TryGetProperty(ApprovedOnBehalfKey, out var approvedOnBehalfElement))
                return null;

            if (approvedOnBehalfElement.ValueKind != JsonValueKind.Object)
                return null;

            if (!approvedOnBehalfElement.TryGetProperty(nameof(ApprovalOnBehalf.RecordedBy), out var recordedByElement) ||
                recordedByElement.ValueKind != JsonValueKind.String)
                return null;

            if (!approvedOnBehalfElement.TryGetProperty(nameof(ApprovalOnBehalf.RecordedAtUTC), out var recordedAtUtcElement) ||
                recordedAtUtcElement.ValueKind != JsonValueKind.String)
                return null;

            // Text with no offset is taken as UTC, text with an offset is converted to UTC, and
            // text that cannot be parsed as a date gives null for the whole entry.
            if (!DateTime.TryParse(
                    recordedAtUtcElement.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var recordedAtUtc))
                return null;

            string? note = null;

            // The optional fields stay null when they are absent or are not strings, which
            // includes JSON null.
            if (approvedOnBehalfElement.TryGetProperty(nameof(ApprovalOnBehalf.Note), out var noteElement) &&
                noteElement.ValueKind == JsonValueKind.String)
            {
                note = noteElement.GetString();
            }

            string? onBehalfOfName = null;

            if (approvedOnBehalfElement.TryGetProperty(nameof(ApprovalOnBehalf.OnBehalfOfName), out var onBehalfOfNameElement) &&
                onBehalfOfNameElement.ValueKind == JsonValueKind.String)
            {
                onBehalfOfName = onBehalfOfNameElement.GetString();
            }

            return new ApprovalOnBehalf(
                recordedByElement.GetString(),
                recordedAtUtc,
                note,
                onBehalfOfName);
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; any other exception still propagates to the
            // caller.
            return null;
        }
    }
}
