/*
 * Immutable pairing of raw document bytes with their content type. The byte array is stored by
 * reference.
 */
namespace TELTATRO.DocumentApprover.UI.Components.Model;

public sealed class DocumentContent
{
	public byte[] Bytes { get; }
	public string ContentType { get; }

	public DocumentContent(byte[] bytes, string contentType)
	{
		Bytes = bytes;
		ContentType = contentType;
	}
}
