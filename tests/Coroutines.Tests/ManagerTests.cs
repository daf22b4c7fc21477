/*
 * These xUnit tests drive a Manager one Tick at a time and check what its routines have written to
 * string lists after each Tick. Small iterator helpers build the routine bodies. The tests cover
 * how often a routine steps, nested enumerators, IYieldAction waits, stopping and pausing by ID or
 * by layer, reserved IDs, stepping by hand, failures wrapped in CoroutineException, and Stop after
 * Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Coroutines;
using Xunit;

namespace Coroutines.Tests
{
    public class ManagerTests
    {
        private class Wait : IYieldAction
        {
            private readonly Func<bool> condition;

            public Wait(Func<bool> condition)
            {
                this.condition = condition;
            }

            public bool ContinueExecute()
            {
                return condition();
            }
        }

        /// <summary>
        /// Logs name0, name1, ... one entry per step, yielding null after each.
        /// </summary>
        private static IEnumerator Steps(List<string> log, string name, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                log.Add(name + i);
                yield return null;
            }
        }

        /// <summary>
        /// One-step body that yields whatever it is given, so tests can hand the Manager null, an
        /// int or an IYieldAction.
        /// </summary>
        private static IEnumerator Yield(object value)
        {
            yield return value;
        }

        [Fact]
        public void RoutineStepsOncePerTickAndIsFinalizedOnce()
        {
            var m = new Manager("test");
            var log = new List<string>();
            var finalized = new List<ICoroutineID>();
            ICoroutineID id = m.StartCoroutine(Steps(log, "a", 2), i => finalized.Add(i));
            Assert.Empty(log);

            // With count 2, the first Tick logs a0 and the second logs a1. The enumerator ends on
            // the third Tick, and the fourth Tick checks that the finalizer did not run a second
            // time.
            m.Tick();
            Assert.Equal(new[] { "a0" }, log);
            m.Tick();
            m.Tick();
            m.Tick();
            Assert.Equal(new[] { "a0", "a1" }, log);
            Assert.Equal(new[] { id }, finalized);
            Assert.Equal(0, m.RunningCount);

            var child = new List<string>();
            // StartChild starts its child while a Tick is running. The expected log shows the
            // child first steps on the following Tick, not on the same one.
            m.StartCoroutine(StartChild(m, child));
            m.Tick();
            Assert.Empty(child);
            m.Tick();
            Assert.Equal(new[] { "c0" }, child);
        }

        private static IEnumerator StartChild(Manager m, List<string> child)
        {
            m.StartCoroutine(Steps(child, "c", 1));
            yield return null;
        }

        [Fact]
        public void NestedRoutineRunsToItsEndBeforeTheCallerGoesOn()
        {
            var m = new Manager("test");
            var log = new List<string>();
            m.StartCoroutine(Outer(log));

            // Expected trace: Tick 1 logs o0 and yields the inner enumerator. Tick 2 steps the
            // inner routine (i0). On Tick 3 the inner routine ends and nothing is logged. Tick 4
            // resumes Outer, which logs o1 and ends.
            m.Tick();
            Assert.Equal(new[] { "o0" }, log);
            m.Tick();
            Assert.Equal(new[] { "o0", "i0" }, log);
            m.Tick();
            Assert.Equal(new[] { "o0", "i0" }, log);
            m.Tick();
            Assert.Equal(new[] { "o0", "i0", "o1" }, log);
            Assert.Equal(0, m.RunningCount);
        }

        private static IEnumerator Outer(List<string> log)
        {
            log.Add("o0");
            yield return Steps(log, "i", 1);
            log.Add("o1");
        }

        [Fact]
        public void YieldActionHoldsTheRoutineUntilItsConditionHolds()
        {
            var m = new Manager("test");
            var log = new List<string>();
            bool go = false;
            // The condition captures go, so every Tick reads it again; the routine stays held
            // until the flag flips.
            m.StartCoroutine(WaitThenLog(new Wait(() => go), log));

            m.Tick();
            m.Tick();
            m.Tick();
            Assert.Empty(log);

            go = true;
            m.Tick();
            Assert.Equal(new[] { "after" }, log);
        }

        private static IEnumerator WaitThenLog(IYieldAction wait, List<string> log)
        {
            yield return wait;
            log.Add("after");
        }

        [Fact]
        public void StopEndsTheRoutineAndFinalizesItOnce()
        {
            var m = new Manager("test");
            var log = new List<string>();
            int finalized = 0;
            ICoroutineID id = m.StartCoroutine(Steps(log, "a", 5), i => finalized++);
            m.Tick();

            // Stopping twice must finalize only once, and the routine must not step on the next
            // Tick.
            id.Stop();
            id.Stop();
            m.Tick();
            Assert.Equal(new[] { "a0" }, log);
            Assert.Equal(1, finalized);
            Assert.Equal(0, m.RunningCount);
            ((ICoroutineID)null).Stop();

            // Stopped before its first Tick: it never steps and still leaves the running set.
            ICoroutineID early = m.StartCoroutine(Steps(log, "b", 5), i => finalized++);
            early.Stop();
            m.Tick();
            m.Tick();
            Assert.Equal(new[] { "a0" }, log);
            Assert.Equal(2, finalized);
            Assert.Equal(0, m.RunningCount);
        }

        [Fact]
        public void PausedRoutineHoldsWhileOthersRun()
        {
            var m = new Manager("test");
            var a = new List<string>();
            var b = new List<string>();
            ICoroutineID id = m.StartCoroutine(Steps(a, "a", 5));
            m.StartCoroutine(Steps(b, "b", 5));

            // Pausing one ID holds only that routine; the other keeps stepping, and after Resume
            // both step together.
            id.Pause();
            m.Tick();
            Assert.Empty(a);
            Assert.Equal(new[] { "b0" }, b);

            id.Resume();
            m.Tick();
            Assert.Equal(new[] { "a0" }, a);
            Assert.Equal(new[] { "b0", "b1" }, b);
        }

        [Fact]
        public void PausedLayerHoldsItsRoutines()
        {
            var m = new Manager("test");
            var world = new List<string>();
            var menu = new List<string>();
            m.StartCoroutine(Steps(world, "w", 5));
            m.StartCoroutine(Steps(menu, "p", 5), null, CoroutineLayer.PauseMenu);

            m.SetPause(CoroutineLayer.World, true);
            Assert.True(m.GetPause(CoroutineLayer.World));
            m.Tick();
            Assert.Empty(world);
            Assert.Equal(new[] { "p0" }, menu);

            // The expected result is that World runs again while every other layer is paused,
            // PauseMenu and Layer9 included.
            m.PauseAllExcept(CoroutineLayer.World);
            Assert.True(m.GetPause(CoroutineLayer.Layer9));
            m.Tick();
            Assert.Equal(new[] { "w0" }, world);
            Assert.Equal(new[] { "p0" }, menu);
        }

        [Fact]
        public void ReservedIdIsHandedToItsBodyWhichStopsItself()
        {
            var m = new Manager("test");
            var log = new List<string>();
            int finalized = 0;
            // CreateID reserves an ID before the body exists, so the body can be built with its
            // own ID. EnterID then ties the body and finalizer to that ID.
            ICoroutineID id = m.CreateID();
            m.EnterID(id, StopSelf(id, log), i => finalized++);

            // Tick 1 logs x and yields. Tick 2 calls Stop from inside the body, then yields.
            // "never" must not appear, and the finalizer must run exactly once.
            m.Tick();
            m.Tick();
            m.Tick();
            Assert.Equal(new[] { "x" }, log);
            Assert.Equal(1, finalized);
            Assert.Equal(0, m.RunningCount);
        }

        private static IEnumerator StopSelf(ICoroutineID self, List<string> log)
        {
            log.Add("x");
            yield return null;
            self.Stop();
            yield return null;
            log.Add("never");
        }

        [Fact]
        public void StepByHandReturnsFalseOnceFinished()
        {
            var m = new Manager("test");
            var log = new List<string>();
            ICoroutineID id = m.StartCoroutine(Steps(log, "a", 1));

            // Step runs one step without Tick. The first call logs a0 and returns true; the second
            // runs past the end and returns false.
            Assert.True(id.Step());
            Assert.Equal(new[] { "a0" }, log);
            Assert.False(id.Step());
        }

        [Fact]
        public void FailuresReachTheCallerAsCoroutineExceptions()
        {
            // Three sources of failure: the body throws, a yield action's condition throws, and
            // the body yields an int. Each is expected to surface as a CoroutineException whose
            // message names coroutine 0, the only routine of a fresh Manager.
            Assert.Contains("coroutine 0", SecondTickFails(Throws()).Message);
            Assert.Contains("coroutine 0", SecondTickFails(Yield(new Wait(() => throw new InvalidOperationException()))).Message);
            Assert.Contains("coroutine 0", SecondTickFails(Yield(1)).Message);

            var m = new Manager("test");
            int finalized = 0;
            ICoroutineID id = m.StartCoroutine(Yield(null), i =>
            {
                finalized++;
                throw new InvalidOperationException();
            });
            // A finalizer that throws should reach the caller of Stop, wrapped. The second Stop
            // must not run the finalizer again, so the count stays 1.
            Assert.Contains("coroutine 0", Assert.Throws<CoroutineException>(() => id.Stop()).Message);
            id.Stop();
            Assert.Equal(1, finalized);
        }

        /// <summary>
        /// In each body the first Tick runs up to the first yield, so the failure is expected on
        /// the second Tick.
        /// </summary>
        private static CoroutineException SecondTickFails(IEnumerator body)
        {
            var m = new Manager("test");
            m.StartCoroutine(body);
            m.Tick();
            CoroutineException e = Assert.Throws<CoroutineException>(() => m.Tick());

            // The failed routine is stopped, so the next Tick does not fail again.
            m.Tick();
            Assert.Equal(0, m.RunningCount);
            return e;
        }

        private static IEnumerator Throws()
        {
            yield return null;
            throw new InvalidOperationException();
        }

        [Fact]
        public void StopAfterDisposeDoesNotThrow()
        {
            var m = new Manager("test");
            int finalized = 0;
            // Across Dispose and the later Stop, the finalizer must run exactly once, and the Stop
            // must not throw.
            ICoroutineID id = m.StartCoroutine(Yield(null), i => finalized++);
            m.Tick();

            m.Dispose();
            id.Stop();
            Assert.Equal(1, finalized);
        }
    }
}
