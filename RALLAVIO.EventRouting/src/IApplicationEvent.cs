namespace RALLAVIO.EventRouting
{
    /// <summary>
    /// An event published on the EventBus under its type
    /// </summary>
    public interface IApplicationEvent
    {
    }
}
