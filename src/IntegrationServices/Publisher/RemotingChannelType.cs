/*
 * Kinds of remoting channel; IPC is the only one defined.
 */
namespace Brarovo.Integration.Publisher
{
    public enum RemotingChannelType
    {
        IPC = 0
    }
}
