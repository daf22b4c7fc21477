/*
 * Schedules coroutines on layers and gives each entry on an unpaused layer one step per Tick.
 * Starts and stops never touch the running set directly: starts queue in bufferedAdd,
 * Coroutine.Stop calls Remove to queue in bufferedRemove, and Tick applies both queues before and
 * after its stepping loop, so the set is not changed while it is enumerated. Layer pause flags are
 * separate from each coroutine's own Paused flag.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Coroutines
{
    public enum CoroutineLayer
    {
        World,
        Map,
        PauseMenu,
        Chest,
        Player,
        Cutscene,
        Audio,
        Tippsie,
        Layer8,
        Layer9,
        _NumLayers,
    }

    public class Manager: Disposable
    {
        /// <summary>
        /// Entries stepped by Tick, matched by reference since Entry defines no equality.
        /// </summary>
        HashSet<Entry> coroutines;
        List<Entry> bufferedAdd;
        List<Entry> bufferedRemove;
        int nextID;

        /// <summary>
        /// One flag per CoroutineLayer value.
        /// </summary>
        bool[] pausedLayers;
        public bool GetPause(CoroutineLayer layer)
        {
            return pausedLayers[(int)layer];
        }
        public void SetPause(CoroutineLayer layer, bool val)
        {
            pausedLayers[(int)layer] = val;
        }

        /// <summary>
        /// Example: PauseAllExcept(Cutscene) sets all ten flags to true, then clears index 5, so
        /// only Cutscene entries keep stepping.
        /// </summary>
        public void PauseAllExcept(CoroutineLayer layer)
        {
            for (int j = 0; j < (int)CoroutineLayer._NumLayers; ++j)
                pausedLayers[j] = true;
            pausedLayers[(int)layer] = false;
        }

        public int RunningCount
        {
            get { return coroutines.Count; }
        }

        static List<string> managerNames = new List<string>();
        private string name;

        public Manager(string name)
        {
            coroutines = new HashSet<Entry>();
            bufferedAdd = new List<Entry>();
            bufferedRemove = new List<Entry>();
            pausedLayers = new bool[(int)CoroutineLayer._NumLayers];

            Name = name;
            nextID = 0;
        }


        private class Entry
        {
            public Coroutine Item;
            public CoroutineLayer Layer;

            public Entry(Coroutine item, CoroutineLayer layer)
            {
                this.Item = item;
                this.Layer = layer;
            }
        }

        private string Name
        {
            set { name = value; }
        }


        /// <summary>
        /// The coroutine first steps on the next Tick, once ExecuteActions moves it into the
        /// running set.
        /// </summary>
        public ICoroutineID StartCoroutine(IEnumerator coroutine, Finalizer finalizer = null, CoroutineLayer layer = CoroutineLayer.World)
        {
            Coroutine c = new Coroutine(coroutine, finalizer, this.nextID++, this);
            Entry e = new Entry(c, layer);
            bufferedAdd.Add(e);
            return c;
        }

        /// <summary>
        /// Shares the id counter with StartCoroutine; the coroutine stays uninitialized and
        /// unscheduled until EnterID.
        /// </summary>
        public ICoroutineID CreateID()
        {
            // Return without executing anything, we'll initialize later
            return new Coroutine(this.nextID++);
        }

        /// <summary>
        /// id must be a Coroutine handle, such as one from CreateID; any other ICoroutineID makes
        /// the cast null and the call throws.
        /// </summary>
        public void EnterID(ICoroutineID id, IEnumerator coroutine, Finalizer finalizer = null, CoroutineLayer layer = CoroutineLayer.World)
        {
            (id as Coroutine).ManualInitialize(coroutine, finalizer, this);
            Entry e = new Entry(id as Coroutine, layer);
            bufferedAdd.Add(e);
        }

        public void Tick()
        {
            // Applies queued starts and stops so new coroutines step this tick.
            ExecuteActions();

            foreach (Entry entry in coroutines)
            {
                // Entries on a paused layer stay in the set and simply wait.
                if (GetPause(entry.Layer)) continue; // Skip steps for paused entries
                entry.Item.Step();
            }

            // Applies stops and starts made during the loop before the next Tick.
            ExecuteActions();
        }

        // Called from the use by Stop of an ICoroutineID object.
        internal void Remove(Coroutine coroutine)
        {
            if (coroutines != null)
            {
                // Searching bufferedAdd too lets a coroutine stopped before its first Tick be
                // removed, since ExecuteActions adds before it removes.
                foreach (Entry entry in coroutines.Concat(bufferedAdd))
                {
                    if (entry.Item == coroutine)
                    {
                        bufferedRemove.Add(entry);
                        break;
                    }
                }
            }
        }

        private void ExecuteActions()
        {
            foreach (Entry entry in bufferedAdd)
            {
                coroutines.Add(entry);
            }

            foreach (Entry entry in bufferedRemove)
            {
                coroutines.Remove(entry);
            }
            bufferedRemove.Clear();

            bufferedAdd.Clear();
        }

        #region Disposable

        protected override void CleanUpManagedResources()
        {
            coroutines.Clear();
            coroutines = null;
        }

        protected override void CleanUpNativeResources()
        {

        }

        #endregion
    }
}
