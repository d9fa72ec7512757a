using TELTATRO.DocumentApprover.Core.Services;

namespace Shell;

/// <summary>
/// Keeps each stored file under the folder, one sub-folder per document, and reads it back by its file URI.
/// </summary>
public sealed class FolderApprovalRequestFileStorage(string folder) : IApprovalRequestFileStorage, IApprovalRequestFileReader
{
	public async Task<Uri> StoreFile(Guid documentApprovalReferenceID, string? fileName, byte[] fileBytes, CancellationToken cancellationToken = default)
	{
		var path = Path.Combine(folder, documentApprovalReferenceID.ToString(), Path.GetFileName(fileName ?? Guid.NewGuid().ToString("N")));
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		await File.WriteAllBytesAsync(path, fileBytes, cancellationToken);
		return new Uri(path);
	}

	public Task<byte[]> ReadFile(Uri fileUri, CancellationToken cancellationToken = default) => File.ReadAllBytesAsync(fileUri.LocalPath, cancellationToken);
}
