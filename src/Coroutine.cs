using System;
using System.Collections;
using System.Collections.Generic;

namespace Coroutines
{
    /// <summary>
    /// A routine whose body runs as a stack of enumerators, so a yielded IEnumerator behaves like a
    /// nested call that must finish before the caller resumes.
    /// </summary>
    internal class Coroutine : IEquatable<Coroutine>, ICoroutineID
    {

        /// <summary>
        /// Holds the suspended callers of current; empty means current is the top-level routine.
        /// </summary>
        private Stack<IEnumerator> stack;
        private IEnumerator current;

        private Finalizer finalizer;

        private int id;

        private Manager manager;

        private bool paused;
        public bool Paused
        {
            get { return paused; }
            private set { paused = value; }
        }
        private bool active;
        public bool Active
        {
            get { return active; }
            private set { active = value; }
        }

        /// <summary>
        /// Builds an uninitialized routine for CreateID; stack, current and manager stay null until
        /// ManualInitialize, so Step, Stop and ToString must not be called before then.
        /// </summary>
        public Coroutine(int id)
        {
            this.id = id;
        }

        public Coroutine(IEnumerator enumerator, Finalizer finalizer, int id, Manager manager)
        {
            this.id = id;
            ManualInitialize(enumerator, finalizer, manager);
        }

        public void ManualInitialize(IEnumerator enumerator, Finalizer finalizer, Manager manager)
        {
            this.finalizer = finalizer;
            this.manager = manager;
            stack = new Stack<IEnumerator>();
            current = enumerator;

            Active = true;
            Paused = false;
        }

        public override string ToString()
        {
            return id.ToString() + ", Stack size " + stack.Count.ToString() + ", Finalizer " + ((finalizer != null) ? "true" : "false");
        }

        /// <summary>
        /// Decides whether this frame may advance: null yields always pass, IYieldAction yields
        /// pass only once their condition holds, and nested enumerators pass so RunCurrent can
        /// enter them.
        /// </summary>
        private bool ShouldRun()
        {
            if (Paused || !Active) return false;

            // Normal yield return statements (yield return null, `yield return somethingElse`)
            if (current.Current == null)
            {
                return true;
            }

            // Custom evaluation
            IYieldAction waitInstruction = current.Current as IYieldAction;
            if (waitInstruction != null)
            {
                // Wait for some external conditions to become valid
                try
                {
                    return waitInstruction.ContinueExecute();
                }
                catch (Exception e)
                {
                    Stop();
                    throw new CoroutineException("An exception was thrown during a wait condition ("
                                                 + waitInstruction.ToString() + ") returned from coroutine " + id + ".\n"
                                                 + e);
                }
            }

            // Waiting for coroutine completion
            if (current.Current is IEnumerator)
            {
                // Coroutine will be started in the RunCurrent method. Until that point, just continue.
                return true;
            }

            // Any other yielded type is rejected, so for example yielding an int stops the routine
            // with an exception rather than being ignored.
            Stop();
            throw new CoroutineException("Unknown return value from coroutine " + id + ". Return type was " + current.Current.GetType().FullName);
        }

        /// <summary>
        /// Advances one step and returns false only when the top-level enumerator is exhausted with
        /// no caller left to resume.
        /// </summary>
        private bool RunCurrent()
        {
            try
            {
                if (current.MoveNext())
                {
                    // If the return value of the current enumerator is another enumerator, run it first.
                    IEnumerator newEnum = current.Current as IEnumerator;
                    // The nested enumerator is only pushed here, not advanced; its first MoveNext
                    // happens on the next Step, so entering a sub-routine costs one frame.
                    if (newEnum != null)
                    {
                        // Push the current enum into the 'call stack'
                        stack.Push(current);

                        // Next enumerator.
                        current = newEnum;
                    }
                    return true;
                }

                // If the current Enumerator is finished, return control to the prior if there is one.
                if (stack.Count > 0)
                {
                    // Resuming the caller does not advance it this frame; its Current is still the
                    // finished enumerator, which ShouldRun accepts, so the caller continues on the
                    // following Step.
                    current = stack.Pop();
                    return true;
                }
                return false; // Top level coroutine is done, no more to run
            }
            catch (Exception e)
            {
                throw new CoroutineException("An exception was thrown during the execution of the coroutine " + id + ".\n" + e);
            }
        }

        /// <summary>
        /// Removal is buffered by the manager, so the routine leaves the running set only at the
        /// next ExecuteActions; clearing Active first keeps it from stepping meanwhile.
        /// </summary>
        public void Stop()
        {
            Active = false;
            manager.Remove(this); // don't step again
            if (finalizer != null)
            {
                try
                {
                    finalizer(this);
                }
                catch (Exception e)
                {
                    throw new CoroutineException("An exception was thrown during the finalizer for coroutine " + id + ".\n" + e);
                }
                finally
                {
                    // Cleared even when the finalizer throws, so a second Stop never runs it
                    // again.
                    finalizer = null;
                }
            }
        }

        public void Pause()
        {
            Paused = true;
        }
        public void Resume()
        {
            Paused = false;
        }

        public bool Step()
        {
            if (ShouldRun())
            {
                bool ret = RunCurrent();
                if (!ret)
                {
                    Stop();
                }

                return ret; // returns false if the coroutine was stopped and should be removed from the running list.
            }
            else
                return true; // Stay alive but don't run
        }

        /// <summary>
        /// Identity is the id plus the owning manager, since ids are only unique per manager.
        /// </summary>
        public bool Equals(Coroutine other)
        {
            return id == other.id && manager == other.manager;
        }
    }
}
