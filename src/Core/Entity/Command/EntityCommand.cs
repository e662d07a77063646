/*
 * Base for commands that run repeatedly against fresh entity data until they finish. Execute
 * returns true when done, and WaitCompleted polls once a second until Completed is set, then
 * reports whether Result is true.
 */
namespace Sakura.Core.Entity.Command;

public abstract class EntityCommand
{
    public abstract string CommandName { get; protected set; }
    public DateTimeOffset Created { get; }
    public DateTimeOffset? Completed { get; protected set; }
    public bool? Result { get; protected set; }
    public ulong Counter { get; protected set; }
    
    public abstract bool Execute(Dictionary<string, Dictionary<string, object>> data);

    protected EntityCommand()
    {
        Created = DateTimeOffset.Now;
        Counter = 0;
    }
    
    public async Task<bool> WaitCompleted()
    {
        while (true)
        {
            if (Completed.HasValue)
                return Result == true;
            
            await Task.Delay(1000);
        }
    }
}
