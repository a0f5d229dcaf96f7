namespace LorlaVio;

public static class TaskExtensions
{
    /// <summary>
    /// async void so callers can fire and forget. Any exception from the task goes to stderr
    /// instead of being lost.
    /// </summary>
    public static async void Forget(this Task task)
    {
        // really, i just dont want the ide to complain that i didnt properly handle control dying
        try
        {
            await task;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
    }
}
