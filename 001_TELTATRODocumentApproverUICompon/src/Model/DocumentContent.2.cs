namespace TELTATRO.DocumentApprover.UI.Components.Model
{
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
}
