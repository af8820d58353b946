using System;
using System.Diagnostics;
using System.Threading;

namespace HighSeat
{
    /// The threads a batch of sends is prepared on besides the main thread.
    /// Workers park between batches, and a batch that does not finish in
    /// time marks the pool as hung rather than holding up the game.
    internal static class PrepPool
    {
        private const int MaxWorkers = 4;
        private const int MinCores = 3;
        private const int MinBatch = 2;

        /// Bits the batch's number is offset by while a join is open, so a late
        /// worker sees the batch already closed rather than taking part in a
        /// later one that reuses the counts.
        private const int Closed = 1 << 30;

        private static SendPrep[] _lanes = new SendPrep[0];
        private static Ahead[] _ahead = new Ahead[0];
        private static ManualResetEventSlim[] _go = new ManualResetEventSlim[0];
        private static int _workers = -1;
        private static bool _alone;

        /// <summary>
        /// Starts closed, so a worker woken with no batch open stays out.
        /// </summary>
        private static int _state = Closed;
        private static volatile bool _lost;
        public static bool Hung { get; private set; }

        // The batch prepared, the next of it to take, and what a lane found
        // wrong, all of which the main thread reads after a join closes.
        private static ZDOMan _man;
        private static SendSlot[] _slots = new SendSlot[0];
        private static int _count;
        private static float _time;
        private static int _taken;
        private static Exception _error;

        /// How many lanes one batch is prepared on: the workers and the main
        /// thread, lane zero.
        public static int Lanes
        {
            // Falls back to the main thread alone once a worker is lost, after a lane failed, or
            // once a batch hung: a worker may still be in it.
            get { return _workers <= 0 || _alone || _lost || Hung ? 1 : _workers + 1; }
        }

        /// How many lanes a batch of this many peers is worth: one peer per lane,
        /// never more lanes than there are, and one lane for a lone peer.
        public static int LanesFor(int players)
        {
            // With four workers: 1 peer gets 1 lane, 3 peers get 3, 10 peers get 5.
            return players < MinBatch ? 1 : System.Math.Min(players, Lanes);
        }

        /// Starts the workers if they are not yet, and lets the threads be
        /// used again.
        public static void Begin()
        {
            Start();
            _alone = false;
        }

        /// Prepares every slot of the batch, on as many threads as there were
        /// workers, and returns once all of them are prepared. Lane zero is
        /// the calling thread.
        public static void Prepare(ZDOMan man, SendSlot[] slots, int count, float time)
        {
            Start();
            Premade.Batch(LanesFor(count));
            if (LanesFor(count) == 1)
            {
                Alone(man, slots, count, time);
                return;
            }
            Fork(man, slots, count, time);
            try { RunLane(0); }
            finally { Join(); }
            Premade.Joined();
            Recover(man, slots, count, time);
        }

        public static void Clear()
        {
            for (int i = 0; i <= _workers && !Hung; i++) _lanes[i].Clear();
        }

        private static void Start()
        {
            // -1 means not started yet; 0 means started with no workers.
            if (_workers >= 0) return;
            _workers = 0;
            int cores = Environment.ProcessorCount;
            // 2 cores give no workers, 4 cores give 3, 16 cores give the maximum of 4.
            int wanted = cores < MinCores ? 0 : Math.Min(MaxWorkers, cores - 1);
            _lanes = new SendPrep[wanted + 1];
            _lanes[0] = new SendPrep();
            _ahead = new Ahead[wanted + 1];
            _ahead[0] = new Ahead(0);
            _go = new ManualResetEventSlim[wanted];
            Launch(wanted);
            Premade.Lanes(Array.ConvertAll(_ahead,
                (Ahead ahead) => ahead == null ? null : ahead.Buffer));
            Log.LogInfo("sends are prepared on " + _workers + " threads besides the main thread (" + cores +
                        " cores)");
        }

        private static void Launch(int wanted)
        {
            try
            {
                for (int lane = 1; lane <= wanted; lane++)
                {
                    _lanes[lane] = new SendPrep();
                    _ahead[lane] = new Ahead(lane);
                    _go[lane - 1] = new ManualResetEventSlim(false);
                    new Thread(Work) { IsBackground = true, Name = "HighSeat send " + lane }.Start(lane);
                    // Set after each start, so a failure part way leaves the count of threads
                    // running.
                    _workers = lane;
                }
            }
            catch (Exception e)
            {
                // Fewer threads than a machine can spare is only slower, never
                // wrong: the number started is the one the lanes run with.
                Log.LogWarning("only " + _workers + " send threads could be started: " + e.Message);
            }
        }

        private static void Alone(ZDOMan man, SendSlot[] slots, int count, float time)
        {
            for (int i = 0; i < count; i++)
            {
                _lanes[0].Run(man, slots[i], time);
                slots[i].Prepared = true;
            }
        }

        private static void Fork(ZDOMan man, SendSlot[] slots, int count, float time)
        {
            _man = man;
            _slots = slots;
            _count = count;
            _time = time;
            _taken = 0;
            _error = null;
            // Opened before any worker is woken, so a woken worker finds the batch open.
            Volatile.Write(ref _state, 0);
            int more = LanesFor(count) - 1;
            // Only as many workers are woken as the batch has lanes for.
            for (int i = 0; i < more; i++) _go[i].Set();
        }

        private static void Join()
        {
            // Nothing else was in: the batch is closed at once.
            if (Interlocked.Add(ref _state, Closed) == Closed) return;
            long start = Stopwatch.GetTimestamp();
            while (Volatile.Read(ref _state) != Closed) Pause(Stopwatch.GetTimestamp() - start);
        }

        private const int HangSeconds = 5;
        private const double SpinMicroseconds = 100.0;
        private static readonly long SpinTicks =
            (long)(Stopwatch.Frequency * SpinMicroseconds / 1000000.0);

        /// Runs its lane over whatever of the batch is left to take.
        private static void RunLane(int lane)
        {
            SendPrep prep = _lanes[lane];
            int i;
            // Each slot is taken by exactly one lane, whichever lane gets to it first.
            while ((i = Interlocked.Increment(ref _taken) - 1) < _count)
                try
                {
                    prep.Run(_man, _slots[i], _time);
                    _slots[i].Prepared = true;
                    if (Premade.Open) _ahead[lane].Walk(_man, _slots[i]);
                }
                catch (Exception e)
                {
                    Interlocked.CompareExchange(ref _error, e, null);
                    // The failing lane stops; what it left unprepared is redone by Recover on the
                    // main thread.
                    return;
                }
        }

        /// A pause that first spins and then yields, with a deadline on the
        /// whole wait so losing a worker never hangs the game.
        private static void Pause(long waited)
        {
            // After 5 s the pool is marked hung and the wait is given up by throwing out of
            // Prepare.
            if (waited > Stopwatch.Frequency * HangSeconds)
            {
                Hung = true;
                throw new TimeoutException("the send threads did not finish a batch within " + HangSeconds + " s");
            }
            // About 100 µs of spinning, then yielding the core on each pass.
            if (waited < SpinTicks) Thread.SpinWait(20);
            else Thread.Sleep(0);
        }

        private static void Recover(ZDOMan man, SendSlot[] slots, int count, float time)
        {
            if (_error == null) return;
            Log.LogWarning("preparing a send on a thread failed, so the main thread prepares alone for the " +
                           "rest of this session: " + _error);
            _alone = true;
            _error = null;
            Clear();
            for (int i = 0; i < count; i++)
            {
                if (slots[i].Prepared) continue;
                // A slot a failed lane left may hold part of its list, so it is emptied before it
                // is made again.
                slots[i].ToSend.Clear();
                _lanes[0].Run(man, slots[i], time);
                slots[i].Prepared = true;
            }
        }

        /// Parks between batches, so the worker costs nothing while the game's
        /// own threads have the cores.
        private static void Work(object state)
        {
            int lane = (int)state;
            ManualResetEventSlim go = _go[lane - 1];
            try
            {
                while (true)
                {
                    go.Wait();
                    // Reset right after waking, so the next Set wakes it for the next batch.
                    go.Reset();
                    Shift(lane);
                }
            }
            catch (Exception)
            {
                // A lost worker takes the pool down to the main thread alone.
                _lost = true;
            }
        }

        private static void Shift(int lane)
        {
            if (!JoinIn()) return;
            try { RunLane(lane); }
            catch (Exception e) { Interlocked.CompareExchange(ref _error, e, null); }
            finally { Interlocked.Decrement(ref _state); }
        }

        private static bool JoinIn()
        {
            int seen = Volatile.Read(ref _state);
            while ((seen & Closed) == 0)
            {
                // Joins only if the state has not changed since it was read, and tries again on
                // the new value.
                int became = Interlocked.CompareExchange(ref _state, seen + 1, seen);
                if (became == seen) return true;
                seen = became;
            }
            return false;
        }
    }
}
