// Stand-in for the host UI framework's Brarovo.UI.Common.BackgroundTask.
namespace Brarovo.UI.Common.BackgroundTask
{
    public interface IWorkerState
    {
        bool CancellationPending { get; }
    }
}
