/*
 * Signature of a callback that accepts or rejects a publisher response.
 */
namespace Brarovo.Integration.Publisher
{
    public delegate bool AcceptResponseDelegate(ReceiverResponseHelper sender, PublisherResponse response);
}
