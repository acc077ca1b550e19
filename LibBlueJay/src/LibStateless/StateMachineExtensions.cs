using System.Reflection;

namespace LibStateless
{
    /// <summary>
    /// Helpers that the Stateless package does not offer.
    /// </summary>
    public static class StateMachineExtensions
    {
        /// <summary>
        /// Drops the triggers still waiting in the machine's queue. Stateless 5.20.1 keeps them in
        /// its private Queue field _eventQueue, which is why the package version is pinned.
        /// </summary>
        public static void ClearQueue<TState, TTrigger>(this Stateless.StateMachine<TState, TTrigger> stateMachine)
        {
            var queue = typeof(Stateless.StateMachine<TState, TTrigger>)
                .GetField("_eventQueue", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(stateMachine);

            queue.GetType().GetMethod("Clear").Invoke(queue, null);
        }
    }
}
