/*
 * Declares the stop callback, the coroutine handle interface, and a yieldable condition polled
 * before each step.
 */
namespace Coroutines
{
    public delegate void Finalizer(ICoroutineID id);

    public interface ICoroutineID
    {
        bool Paused { get; }
        bool Active { get; }

        void Pause();
        void Resume();

        bool Step();
    }


    public interface IYieldAction
    {
        bool ContinueExecute();
    }

}
