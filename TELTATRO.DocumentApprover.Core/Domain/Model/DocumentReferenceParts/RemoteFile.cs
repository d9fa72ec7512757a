/*
 * A file reached by URL; URL and ContentType must be set whenever one is created.
 */
namespace TELTATRO.DocumentApprover.Core.Domain.Model.DocumentReferenceParts;

public class RemoteFile
{
    public string? Name { get; set; }
    public required string URL { get; set; }
    public required string ContentType { get; set; }
}
