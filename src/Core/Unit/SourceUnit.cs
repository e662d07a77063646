/*
 * Adds a background polling loop to Unit. Run starts a task that calls Setup once, then repeats
 * Execute under SyncObject, records how long each cycle took and sleeps. Cleanup is called after
 * Stop cancels the loop.
 */
namespace Sakura.Core.Unit;

public abstract class SourceUnit : Unit
{
    private int _timerPeriod;
    private Task _taskWorker;
    private CancellationTokenSource _taskToken;
    protected uint CycleTime;

    protected SourceUnit(IEnumerable<Modules.Entity.Models.EntityModel> entities, IServiceProvider serviceProvider)
        : base(entities, serviceProvider) { }

    public void Run(int period = 1000)
    {
        _timerPeriod = period;

        _taskToken = new CancellationTokenSource();
        // The token source itself is passed as the task state object, which Worker casts back.
        _taskWorker = Task.Factory.StartNew(Worker, _taskToken);
    }

    public void Stop()
    {
        if (_taskWorker == null)
            return;

        // Stop only signals the loop. The loop notices after its current sleep, and Cleanup then
        // runs on the worker thread.
        _taskToken.Cancel();
        _taskWorker = null;
    }

    private void Worker(object obj)
    {
        Setup();

        var tokenSource = (CancellationTokenSource)obj;
        while (!(tokenSource.IsCancellationRequested))
        {
            var injectionReducePollingTime = 0;
            var dateTimeStartExec = DateTime.Now;
            lock(SyncObject) {
                injectionReducePollingTime = Execute();
            }
            CycleTime = System.Convert.ToUInt32((DateTime.Now - dateTimeStartExec).TotalMilliseconds);
            // Sleeps for the period plus whatever Execute returned, in milliseconds; a return of 0
            // keeps the plain period.
            System.Threading.Thread.Sleep(_timerPeriod + injectionReducePollingTime);
        }

        Cleanup();
    }
}
