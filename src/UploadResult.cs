/*
 * Record holding one upload's outcome; only DeletionUrl and Error are nullable.
 */
namespace IPSnap
{
    internal sealed record UploadResult(bool Success, string Url, string? DeletionUrl, string? Error);
}
