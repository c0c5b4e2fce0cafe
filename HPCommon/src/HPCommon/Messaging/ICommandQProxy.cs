/*
 * Contract for queuing server commands per client name and fetching the next one.
 */
namespace HPCommon.Messaging
{
    public interface ICommandQProxy
    {
        void CreateCommand(string clientName, ServerCommand cmd);
        ServerCommand GetNextCommand(string clientName);
    }

}
