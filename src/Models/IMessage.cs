/*
 * Read-only message shape: category, integer type and code, and a list of T extras.
 */
namespace TraceTrainerNet8.Models
{
    public interface IMessage<T>
    {
        string MessageCategory { get;}
        int MessageType { get;}
        int MessageCode { get; }
        List<T> AdditionalMessage { get; }
    }
}
