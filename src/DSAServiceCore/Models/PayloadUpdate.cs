/*
 * Immutable record of one payload update: the payload id, its bytes, and whether it is none, full,
 * a patch, invalid or an error.
 */
namespace DSAServiceCore.Models
{
    public class PayloadUpdate
    {
        public string PayloadId { get; }
        public byte[] Content { get; }
        public PayloadUpdateType UpdateType { get; }

        public PayloadUpdate(string payloadId, byte[] content, PayloadUpdateType updateType)
        {
            PayloadId = payloadId;
            Content = content;
            UpdateType = updateType;
        }
    }
}
