/*
 * Stops a coroutine through its public handle, ignoring a null handle.
 */
namespace Coroutines
{
    public static class Extensions
    {
        public static void Stop(this ICoroutineID coroutine)
        {
            if (coroutine != null)
            {
                ((Coroutine)coroutine).Stop();
            }
        }
    }
}
