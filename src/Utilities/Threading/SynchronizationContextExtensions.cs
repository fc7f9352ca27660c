/*
 * Posts a parameterless action to a context by wrapping it in a callback that ignores state.
 */
using System;
using System.Threading;

namespace Quatezo.Common.Utilities.Threading
{
    public static class SynchronizationContextExtensions
    {
        public static void Post(this SynchronizationContext context, Action action)
        {
            context.Post(state => action(), null);
        }
    }
}
