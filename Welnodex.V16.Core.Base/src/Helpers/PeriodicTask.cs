/*
 * Calls an action every period milliseconds, waiting before each call and checking cancellation
 * again after the wait; being async void, it cannot be awaited and does not hand exceptions back
 * to the caller.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Welnodex.V16.Core.Base.Helpers
{
    public class PeriodicTask
    {
        public static async void Run(System.Action action, int period, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(period);

                if (!cancellationToken.IsCancellationRequested)
                {
                    action?.Invoke();
                }
            }
        }
    }
}
