namespace DorroTia.Client.Service.ProcessTree;

/// <summary>
/// 抽象 ETW 事件源，便于单元测试与实现解耦。
/// </summary>
public interface IEtwEventSource : IDisposable
{
    /// <summary>
    /// Completes with whether Start completed successfully.
    /// </summary>
    Task<bool> Initialization => Task.FromResult(IsRunning);

    /// <summary>
    /// Confirms one successful Start and then runs the commit.
    /// </summary>
    bool ConfirmInitialized(Task<bool> lifetime, Func<bool> commit)
    {
        // The checks short-circuit. Result is read only after the task completed successfully, so
        // it never blocks, and commit runs only when the source is running and the lifetime task
        // returned true.
        return IsRunning &&
               lifetime.IsCompletedSuccessfully &&
               lifetime.Result &&
               commit();
    }

    /// <summary>
    /// Starts receiving ETW events.
    /// </summary>
    void Start();

    /// <summary>
    /// Stops receiving ETW events.
    /// </summary>
    void Stop();

    /// <summary>
    /// Gets whether the event source is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Raised when a process start or stop event is observed.
    /// </summary>
    event Action<EtwProcessEvent> ProcessEventReceived;


    /// <summary>
    /// Raised when events were lost.
    /// </summary>
    event Action EventsLostReceived;
}
