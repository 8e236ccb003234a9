/*
 * Runs a grid-based 2D fluid simulation on a background thread and serves smoothed snapshots of it
 * to the calling thread. The Worker loop advances velocity and then density through
 * Fluid2Simulator. It copies each finished state into a queue of Step buffers and reuses buffers
 * from a shared free list. The outer class takes one queued state every InterpolationCount Update
 * calls, keeps the previous and newest ones, and Interpolate blends them into intmStep, which the
 * density and velocity getters read. Obstacle cells set by the caller become per-cell edge flags
 * for the simulator, and pump, pause and reset requests cross threads through locks, an event and
 * Interlocked flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

public class Fluid2MT
{
    /// <summary>
    /// Grid size and solver settings shared by both threads; every field array is padded with a
    /// one-cell border ring around the Width x Height grid.
    /// </summary>
    public class Config
    {
        public int InterpolationCount;
        public int IterationCount;

        public int Width;
        public int Height;
        public int RowSize;

        public int Size;
        public float DeltaTime;

        public Config(int width, int height, int interpolationCnt, int interationCnt)
        {
            Width = width;
            Height = height;
            InterpolationCount = interpolationCnt;
            IterationCount = interationCnt;

            // Fixed solver step, independent of the frame time passed to Update.
            DeltaTime = 0.1f;

            // Stride of one padded row: cell (x, y), with x and y from -1 to Width or Height,
            // lives at (x + 1) + (y + 1) * RowSize. Example: Width 4 gives RowSize 6, so cell (0,
            // 0) is at index 7.
            RowSize = Width + 2;
            Size = (Width + 2) * (Height + 2);
        }
    }

    /// <summary>
    /// One snapshot of density and both velocity components, each sized to the padded grid;
    /// instances are reused through the worker's free list rather than reallocated.
    /// </summary>
    public class Step
    {
        public float[] dens = null;
        public float[] xVel = null;
        public float[] yVel = null;

        public Step(Config config)
        {
            dens = new float[config.Size];
            xVel = new float[config.Size];
            yVel = new float[config.Size];
            ResetToZero();
        }

        /// <summary>
        /// Exchanges array references, not values, so both steps stay valid but trade contents.
        /// </summary>
        public void Swap(Step other)
        {
            var pD = dens;
            dens = other.dens;
            other.dens = pD;

            var pXV = xVel;
            xVel = other.xVel;
            other.xVel = pXV;

            var pYV = yVel;
            yVel = other.yVel;
            other.yVel = pYV;
        }

        public void ResetToZero()
        {
            Array.Clear(dens, 0, dens.Length);
            Array.Clear(xVel, 0, xVel.Length);
            Array.Clear(yVel, 0, yVel.Length);
        }

        /// <summary>
        /// Copies values; other's arrays must be at least as long, which holds for any two steps
        /// built from the same Config.
        /// </summary>
        public void CopyTo(Step other)
        {
            Array.Copy(dens, other.dens, dens.Length);
            Array.Copy(xVel, other.xVel, xVel.Length);
            Array.Copy(yVel, other.yVel, yVel.Length);
        }
    }

    /// <summary>
    /// Owns the simulation state and runs on its own thread through DoWork; the public methods are
    /// called from the other thread and communicate through locks, Interlocked flags and
    /// suspendLock.
    /// </summary>
    public class Worker
    {
        private Config config = null;

        private Fluid2Simulator simulator = null;

        /// <summary>
        /// Stage and Air are set per cell by callers, Intm holds UpdateObstacles' neighbourhood
        /// classes, and Block holds the edge flags passed to the simulator.
        /// </summary>
        private int[] obstaclesBlockStage = null;
        private int[] obstaclesBlockAir = null;
        private int[] obstaclesBlockIntm = null;
        private int[] obstaclesBlock = null;

        /// <summary>
        /// Mirrors results.Count so the queue size can be polled without taking the lock.
        /// </summary>
        private int resultsCount = 0;
        /// <summary>
        /// Queue of finished states, oldest first; frees holds buffers ready for reuse.
        /// </summary>
        private List<Step> results = null;
        private List<Step> frees = null;

        /// <summary>
        /// step1 is the current simulation state; step0 is cleared before each step and serves as
        /// the previous-field buffer.
        /// </summary>
        private Step step0 = null;
        private Step step1 = null;

        /// <summary>
        /// State the worker restarts from after a pump begins; set by EnablePump, consumed by
        /// ProcessRollback.
        /// </summary>
        private object rollbackLock;
        private Step rollback;

        /// <summary>
        /// Signalled from the start; Pause resets it and the worker then blocks in its throttle
        /// loop until Resume sets it.
        /// </summary>
        public ManualResetEvent suspendLock = null;

        private class Pumping
        {
            public int x = 0;
            public int y = 0;
            public float power = 0.0f;
        }
        private Pumping pumping = null;
        /// <summary>
        /// 0 means off, 2 requested since the last Update, 1 requested one Update ago; see
        /// HoldPump.
        /// </summary>
        private int pumpingEnable = 0;

        private int exitTrigger = 0;
        private int resetTrigger = 0;

        public Worker(Config config_)
        {
            config = config_;

            simulator = new Fluid2Simulator(config.Width, config.Height, config.RowSize, config.IterationCount);

            resultsCount = 0;
            results = new List<Step>();
            frees = new List<Step>();

            step0 = new Step(config);
            step1 = new Step(config);

            rollbackLock = new object();
            rollback = null;

            suspendLock = new ManualResetEvent(true);

            obstaclesBlockStage = new int[config.Size];
            obstaclesBlockAir = new int[config.Size];
            obstaclesBlockIntm = new int[config.Size];
            obstaclesBlock = new int[config.Size];
            for (int i = 0; i < config.Size; i++)
            {
                obstaclesBlockStage[i] = 0;
                obstaclesBlockAir[i] = 0;
                obstaclesBlockIntm[i] = 0;
                obstaclesBlock[i] = 0;
            }

            pumping = new Pumping();
            pumpingEnable = 0;

            exitTrigger = 0;
            resetTrigger = 0;
        }

        /// <summary>
        /// CompareExchange with equal values never changes the field and returns its current value,
        /// giving an atomic read.
        /// </summary>
        private int PumpingEnable
        {
            get { return Interlocked.CompareExchange(ref pumpingEnable, 0, 0); }
        }
        private int ExitTrigger
        {
            get { return Interlocked.CompareExchange(ref exitTrigger, 0, 0); }
        }
        private int ResetTrigger
        {
            get { return Interlocked.CompareExchange(ref resetTrigger, 0, 0); }
        }

        private int Index(int x_, int y_)
        {
            return x_ + 1 + (y_ + 1) * config.RowSize;
        }

        public void Stop()
        {
            Interlocked.Exchange(ref exitTrigger, 1);
        }

        /// <summary>
        /// Only a switch from off rewinds the queue: with more than two states queued it keeps the
        /// oldest for the consumer, hands the second to the worker as rollback and frees the rest.
        /// Example: five queued states become one queued, one rollback and three free, so pumped
        /// states follow after a single stale one.
        /// </summary>
        public void EnablePump(int x, int y, float power)
        {
            lock (pumping)
            {
                pumping.x = x;
                pumping.y = y;
                pumping.power = power;
            }

            if (Interlocked.Exchange(ref pumpingEnable, 2) == 0)
            {
                lock (results)
                {
                    if (resultsCount > 2)
                    {
                        var firstResult = results[0];
                        lock (frees)
                        {
                            // Pairs with the lock in ProcessRollback, which takes this step over
                            // as step1.
                            lock (rollbackLock)
                            {
                                rollback = results[1];
                            }
                            for (int i = 2; i < results.Count; ++i)
                                frees.Add(results[i]);
                        }
                        results.Clear();
                        results.Add(firstResult);
                        // results[1] has left the queue as well; from here the worker holds it.
                        Interlocked.Exchange(ref resultsCount, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Ages the request once per Update: 1 becomes 0, then 2 becomes 1. Swapped, a fresh
        /// request would drop from 2 to 0 in one call. The pump stays on until two Updates pass
        /// without another EnablePump.
        /// </summary>
        public void HoldPump()
        {
            Interlocked.CompareExchange(ref pumpingEnable, 0, 1);

            Interlocked.CompareExchange(ref pumpingEnable, 1, 2);
        }

        public void DisablePump()
        {
            Interlocked.Exchange(ref pumpingEnable, 0);
        }

        /// <summary>
        /// No bounds check, so x and y must lie between -1 and Width or Height. Changes reach the
        /// simulator only after UpdateObstacles.
        /// </summary>
        public void SetObstacleStage(int x, int y, bool value)
        {
            if (value)
            {
                if (obstaclesBlockStage[x + 1 + (y + 1) * config.RowSize] < 1)
                    obstaclesBlockStage[x + 1 + (y + 1) * config.RowSize] = 1;
            }
            else
            {
                if (obstaclesBlockStage[x + 1 + (y + 1) * config.RowSize] >= 1)
                    obstaclesBlockStage[x + 1 + (y + 1) * config.RowSize] = 0;
            }
        }

        /// <summary>
        /// Same as SetObstacleStage, for the air layer.
        /// </summary>
        public void SetObstacleAir(int x, int y, bool value)
        {
            if (value)
            {
                if (obstaclesBlockAir[x + 1 + (y + 1) * config.RowSize] < 1)
                    obstaclesBlockAir[x + 1 + (y + 1) * config.RowSize] = 1;
            }
            else
            {
                if (obstaclesBlockAir[x + 1 + (y + 1) * config.RowSize] >= 1)
                    obstaclesBlockAir[x + 1 + (y + 1) * config.RowSize] = 0;
            }
        }

        /// <summary>
        /// Computes a fixed outline from Fluids2Option instead of reading a layer: outside the grid
        /// is solid, and the solid margin on each side grows by one column per height band.
        /// Example: Width 20, Height 10, PillarOffset 2, PillarCorner1 0.3: rows 0 to 2 block x
        /// &lt; 2 and x &gt; 17.
        /// </summary>
        public bool GetObstacleBase(int x, int y)
        {
            if (x < 0 || x >= config.Width)
                return true;
            if (y < 0 || y >= config.Height)
                return true;

            if (y < config.Height * Fluids2Option.Instance.PillarCorner1)
            {
                if (x < Fluids2Option.Instance.PillarOffset)
                    return true;
                if (x > config.Width - 1 - Fluids2Option.Instance.PillarOffset)
                    return true;
            }
            else if (y < config.Height * Fluids2Option.Instance.PillarCorner2)
            {
                if (x < Fluids2Option.Instance.PillarOffset + 1)
                    return true;
                if (x > config.Width - 1 - Fluids2Option.Instance.PillarOffset - 1)
                    return true;
            }
            else
            {
                if (x < Fluids2Option.Instance.PillarOffset + 2)
                    return true;
                if (x > config.Width - 1 - Fluids2Option.Instance.PillarOffset - 2)
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Cells outside the visible grid, border ring included, read as solid.
        /// </summary>
        public bool GetObstacleStage(int x, int y)
        {
            if (x < 0 || x >= config.Width)
                return true;
            if (y < 0 || y >= config.Height)
                return true;

            return obstaclesBlockStage[x + 1 + (y + 1) * config.RowSize] > 0;
        }

        public bool GetObstacleAir(int x, int y)
        {
            if (x < 0 || x >= config.Width)
                return true;
            if (y < 0 || y >= config.Height)
                return true;

            return obstaclesBlockAir[x + 1 + (y + 1) * config.RowSize] > 0;
        }

        /// <summary>
        /// Neighbour lookups return the larger of the stage and air values, or 4 (fully solid) past
        /// the tested range. oLeft and oTop already return 4 for i or j of 0; oRight and oBottom
        /// return 4 only from Width or Height on.
        /// </summary>
        private int oLeft(int i, int j)
        {
            if (i - 1 < 0)
                return 4;
            int index = Index(i - 1, j);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }
        private int oRight(int i, int j)
        {
            if (i + 1 >= config.Width + 1)
                return 4;
            int index = Index(i + 1, j);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);

        }
        private int oTop(int i, int j)
        {
            if (j - 1 < 0)
                return 4;
            int index = Index(i, j - 1);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);

        }
        private int oBottom(int i, int j)
        {
            if (j + 1 >= config.Height + 1)
                return 4;
            int index = Index(i, j + 1);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }
        private int oLeftTop(int i, int j)
        {
            if (i - 1 < 0 || j - 1 < 0)
                return 4;
            int index = Index(i - 1, j - 1);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }
        private int oLeftBottom(int i, int j)
        {
            if (i - 1 < 0 || j + 1 >= config.Height + 1)
                return 4;
            int index = Index(i - 1, j + 1);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }
        private int oRightTop(int i, int j)
        {
            if (i + 1 >= config.Width + 1 || j - 1 < 0)
                return 4;
            int index = Index(i + 1, j - 1);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }
        private int oRightBottom(int i, int j)
        {
            if (i + 1 >= config.Width + 1 || j + 1 >= config.Height + 1)
                return 4;
            int index = Index(i + 1, j + 1);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }
        private int oCenter(int i, int j)
        {
            int index = Index(i, j);
            return Math.Max(obstaclesBlockStage[index], obstaclesBlockAir[index]);
        }

        /// <summary>
        /// Rebuilds the flags in two passes over the padded grid. The first classes each solid cell
        /// as 1, as 2 if all four edge neighbours are solid, or as 4 if all eight are. The second
        /// pass needs the first complete, since it reads neighbours' classes.
        /// </summary>
        public void UpdateObstacles()
        {
            for (int i = -1; i < config.Width + 1; ++i)
            {
                for (int j = -1; j < config.Height + 1; ++j)
                {
                    int index = Index(i, j);
                    // Open cells keep 0; the second pass writes only solid ones.
                    obstaclesBlock[index] = 0;

                    if (oCenter(i, j) > 0)
                    {
                        obstaclesBlockIntm[index] = 1;

                        int oleft = oLeft(i, j);
                        int otop = oTop(i, j);
                        int oright = oRight(i, j);
                        int obottom = oBottom(i, j);

                        if (oleft > 0 && oright > 0 && otop > 0 && obottom > 0)
                        {
                            if (oLeftTop(i, j) > 0 && oRightTop(i, j) > 0 && oLeftBottom(i, j) > 0 && oRightBottom(i, j) > 0)
                            {
                                obstaclesBlockIntm[index] = 4;
                            }
                            else
                            {
                                obstaclesBlockIntm[index] = 2;
                            }
                        }
                    }
                    else
                    {
                        obstaclesBlockIntm[index] = 0;
                    }
                }
            }

            for (int i = -1; i < config.Width + 1; ++i)
            {
                for (int j = -1; j < config.Height + 1; ++j)
                {
                    int index = Index(i, j);
                    int it = obstaclesBlockIntm[index];

                    int left, top, right, bottom;
                    if (i - 1 < 0) left = 4; else left = obstaclesBlockIntm[Index(i - 1, j)];
                    if (j - 1 < 0) top = 4; else top = obstaclesBlockIntm[Index(i, j - 1)];
                    if (i >= config.Width) right = 4; else right = obstaclesBlockIntm[Index(i + 1, j)];
                    if (j >= config.Height) bottom = 4; else bottom = obstaclesBlockIntm[Index(i, j + 1)];

                    // Bit 1 marks solid; 2, 4, 8 and 16 flag an open left, top, right or bottom
                    // neighbour. Example: a lone solid cell gets 31, a fully interior one gets 1.
                    if (it == 1 || it >= 4)
                    {
                        obstaclesBlock[index] = 1 | (left > 0 ? 0 : 2) | (top > 0 ? 0 : 4) | (right > 0 ? 0 : 8) | (bottom > 0 ? 0 : 16);
                    }
                    else if (it > 1 && it < 4)
                    {
                        obstaclesBlock[index] = 1 | (left >= 4 ? 0 : 2) | (top >= 4 ? 0 : 4) | (right >= 4 ? 0 : 8) | (bottom >= 4 ? 0 : 16);
                    }
                }
            }
        }

        /// <summary>
        /// Only a request; the worker clears its state inside the throttle loop in DoWork.
        /// </summary>
        public void TriggerReset()
        {
            Interlocked.Exchange(ref resetTrigger, 1);
        }

        /// <summary>
        /// Removes and returns the oldest queued state, spinning with Sleep(0) until the worker
        /// stores one. The unlocked count test is only a fast path; the list is checked again under
        /// the lock.
        /// </summary>
        public Step PopLastResult()
        {
            if (resultsCount > 0)
            {
                lock (results)
                {
                    // A reset on the worker can empty the queue between the check above and the lock.
                    if (results.Count > 0)
                    {
                        System.Threading.Interlocked.Decrement(ref resultsCount);

                        var popped = results[0];
                        results.RemoveAt(0);
                        return popped;
                    }
                }
            }

            while (resultsCount == 0)
                Thread.Sleep(0);

            // Retries through the locked path, which waits again if a reset emptied the queue
            // meanwhile.
            return PopLastResult();
        }

        public void AddToFreeList(Step notUseAnymore)
        {
            lock (frees)
                frees.Add(notUseAnymore);
        }

        /// <summary>
        /// Swaps only the two local references, not array contents.
        /// </summary>
        private static void Swap(ref float[] p0, ref float[] p1)
        {
            var pt = p0;
            p0 = p1;
            p1 = pt;
        }

        /// <summary>
        /// Diffuse receives x0 then x, and Advect the reverse order together with the velocity
        /// fields u and v.
        /// </summary>
        public void ProcessDensity(float[] x, float[] x0, float[] u, float[] v, float dt, int[] ob)
        {
            simulator.Diffuse(0, x0, x, ob);
            simulator.Advect(0, x, x0, u, v, dt, ob);
        }

        public void ProcessVelocity(float[] u, float[] v, float[] u0, float[] v0, float dt, int[] ob)
        {
            // u = velocity horizontal
            // v = velocity vertical
            // u0, v0 = previous velocities

            Swap(ref u, ref u0);
            Swap(ref v, ref v0);
            simulator.Diffuse2(u, u0, v, v0, ob);
            simulator.Project(u, v, u0, v0, ob);

            // Swapping back restores the caller's pairing, so the advection and final Project
            // receive the arrays passed as u and v first.
            Swap(ref u, ref u0);
            Swap(ref v, ref v0);

            simulator.Advect(1, u, u0, u0, v0, dt, ob);
            simulator.Advect(2, v, v0, u0, v0, dt, ob);
            simulator.Project(u, v, u0, v0, ob);
        }

        /// <summary>
        /// Takes the most recently freed buffer, or allocates one when the free list is empty, and
        /// copies step1 into it. The copy runs outside the results lock, so rollback is tested
        /// again inside: if EnablePump set one meanwhile, the copy is stale and its buffer goes
        /// back to the free list.
        /// </summary>
        private void StoreResult()
        {
            if (rollback != null)
                return;

            Step target = null;

            lock (frees)
            {
                if (frees.Count == 0)
                    target = new Step(config);
                else
                {
                    target = frees[frees.Count - 1];
                    frees.RemoveAt(frees.Count - 1);
                }
            }

            step1.CopyTo(target);

            lock (results)
            {
                if (rollback != null)
                {
                    lock (frees)
                        frees.Add(target);
                    return;
                }

                results.Add(target);

                System.Threading.Interlocked.Increment(ref resultsCount);
            }

            // Yields the rest of the time slice.
            Thread.Sleep(0);
        }

        /// <summary>
        /// Scales every cell, border ring included.
        /// </summary>
        private void MultiplyField(float[] field, float scale)
        {
            for (int i = 0; i < config.Size; ++i)
                field[i] = field[i] * scale;
        }

        /// <summary>
        /// The unlocked null test only skips the lock when nothing is pending; the replaced step1
        /// buffer goes to the free list.
        /// </summary>
        private void ProcessRollback()
        {
            if (rollback == null)
                return;

            lock (rollbackLock)
            {
                var pt = step1;
                step1 = rollback;
                rollback = null;
                lock (frees)
                    frees.Add(pt);
            }
        }

        private void ProcessPump()
        {
            if (PumpingEnable > 0)
            {
                int x, y;
                float power;
                // Copied under the lock so x, y and power all come from the same EnablePump call.
                lock (pumping)
                {
                    x = pumping.x;
                    y = pumping.y;
                    power = pumping.power;
                }

                simulator.Pump(x, y, power, step1.xVel, step1.yVel, step1.dens);
            }
        }

        /// <summary>
        /// Clears step0 so each step's previous fields start at zero, then processes density with
        /// step1's velocity arrays after ProcessVelocity has run on them. Example:
        /// DensityAttenuation 0.02 multiplies every density by 0.98 per step.
        /// </summary>
        private void ProcessSimulation()
        {
            step0.ResetToZero();

            ProcessVelocity(step1.xVel, step1.yVel, step0.xVel, step0.yVel, config.DeltaTime, obstaclesBlock);
            ProcessDensity(step1.dens, step0.dens, step1.xVel, step1.yVel, config.DeltaTime, obstaclesBlock);

            MultiplyField(step1.dens, (1.0f - Fluids2Option.Instance.DensityAttenuation));
            MultiplyField(step1.xVel, (1.0f - Fluids2Option.Instance.VelocityAttenuation));
            MultiplyField(step1.yVel, (1.0f - Fluids2Option.Instance.VelocityAttenuation));
        }

        /// <summary>
        /// Loops until Stop. Checking rollback after each phase lets a pump that starts mid-step
        /// abandon that step and restart from the rollback state. After storing, it waits while
        /// more than MaxStoreResultsOnMT states are queued; pause, exit and reset are acted on only
        /// inside that wait.
        /// </summary>
        public void DoWork()
        {
            while (ExitTrigger == 0)
            {
                ProcessRollback();
                if (rollback != null)
                    continue;

                ProcessPump();
                if (rollback != null)
                    continue;

                ProcessSimulation();
                if (rollback != null)
                    continue;

                StoreResult();

                while (resultsCount > Fluids2Option.Instance.MaxStoreResultsOnMT)
                {
                    if (rollback != null)
                        break;

                    Thread.Sleep(5);

                    // Blocks here while paused.
                    suspendLock.WaitOne();

                    if (ExitTrigger != 0)
                        break;

                    // Zeroes the worker's state and drops queued states; the outer class's step0,
                    // step1 and intmStep are left as they are.
                    if (ResetTrigger != 0)
                    {
                        Interlocked.Exchange(ref resetTrigger, 0);

                        step0.ResetToZero();
                        step1.ResetToZero();

                        lock (results)
                        {
                            Interlocked.Exchange(ref resultsCount, 0);
                            results.Clear();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// step0 and step1 are the two latest states taken from the worker; intmStep is their blend.
    /// </summary>
    private Step step0 = null;
    private Step step1 = null;
    private Step intmStep = null;
    /// <summary>
    /// Counts Update calls since the last pop, from 0 to InterpolationCount - 1.
    /// </summary>
    private int interpolationIndex = 0;

    private Config config = null;

    Worker worker = null;
    Thread thread = null;

    public Fluid2MT(int width, int height, int interpolationCnt, int interationCnt)
    {
        config = new Config(width, height, interpolationCnt, interationCnt);

        step0 = new Step(config);
        step1 = new Step(config);

        intmStep = new Step(config);

        interpolationIndex = 0;

        Reset();
    }

    public int Width { get { return config.Width; } }
    public int Height { get { return config.Height; } }

    public int RowSize { get { return config.RowSize; } }

    public int Size { get { return config.Size; } }

    public int InterpolationCount { get { return config.InterpolationCount; } }

    private int Index(int x_, int y_)
    {
        return (x_ + 1) + (y_ + 1) * config.RowSize;
    }

    /// <summary>
    /// Honoured only in DoWork's throttle loop, so the worker keeps producing until the queue
    /// exceeds its limit.
    /// </summary>
    public void Pause()
    {
        worker.suspendLock.Reset();
    }
    public void Resume()
    {
        worker.suspendLock.Set();
    }

    /// <summary>
    /// Reads the blended field with no clamping; x and y must lie between -1 and Width or Height.
    /// </summary>
    public float GetDensity(int x, int y)
    {
        return intmStep.dens[Index(x, y)];
    }
    public float GetDensityEmboss(int x, int y)
    {
        return 0.0f;
    }

    /// <summary>
    /// x_ and y_ are normalised 0 to 1 across the grid; Bilerp clamps the scaled position.
    /// </summary>
    public float GetDensity(float x_, float y_)
    {
        float x = x_ * Width;
        float y = y_ * Height;
        return Bilerp(intmStep.dens, x, y);
    }
    /// <summary>
    /// Obstacle changes reach the simulator only after this runs.
    /// </summary>
    public void UpdateBoundary()
    {
        worker.UpdateObstacles();
    }
    public void SetBoundaryStage(int x, int y, bool v)
    {
        worker.SetObstacleStage(x, y, v);
    }
    public bool GetBoundaryStage(int x, int y)
    {
        return worker.GetObstacleStage(x, y);
    }
    public void SetBoundaryAir(int x, int y, bool v)
    {
        worker.SetObstacleAir(x, y, v);
    }
    public bool GetBoundaryAir(int x, int y)
    {
        return worker.GetObstacleAir(x, y);
    }

    public bool GetBoundaryBase(int x, int y)
    {
        return worker.GetObstacleBase(x, y);
    }

    public Vector2 GetVelocity(float x_, float y_)
    {
        float x = x_ * Width;
        float y = y_ * Height;

        float vx = Bilerp(intmStep.xVel, x, y);
        float vy = Bilerp(intmStep.yVel, x, y);

        return new Vector2(vx, vy);
    }
    public Vector2 GetVelocity(int x, int y)
    {
        float vx = intmStep.xVel[Index(x, y)];
        float vy = intmStep.yVel[Index(x, y)];

        return new Vector2(vx, vy);
    }

    /// <summary>
    /// Blends over the whole padded grid. Time.fixedDeltaTime cancels, leaving interpolationIndex /
    /// InterpolationCount, and Floor keeps the factor below 1. Example: count 4, index 1 gives 0.25
    /// of step1 and 0.75 of step0.
    /// </summary>
    public void Interpolate(float deltaTime)
    {
        float factor = (interpolationIndex * Time.fixedDeltaTime) / (config.InterpolationCount * Time.fixedDeltaTime);
        factor = factor - Mathf.Floor(factor);

        for (int i = 0; i < Size; ++i)
        {
            intmStep.xVel[i] = step0.xVel[i] * (1.0f - factor) + step1.xVel[i] * factor;
            intmStep.yVel[i] = step0.yVel[i] * (1.0f - factor) + step1.yVel[i] * factor;
            intmStep.dens[i] = step0.dens[i] * (1.0f - factor) + step1.dens[i] * factor;
        }
    }

    /// <summary>
    /// Ages the pump request, then on every InterpolationCount-th call shifts step1 into step0,
    /// makes the next worker state step1 and returns the old step0 buffer to the worker. Example: a
    /// count of 3 pops on calls 3, 6 and 9. PopLastResult blocks, so a slow worker stalls the
    /// caller here.
    /// </summary>
    public void Update(float deltaTime)
    {
        worker.HoldPump();

        ++interpolationIndex;
        if (interpolationIndex == config.InterpolationCount)
        {
            interpolationIndex = 0;

            var popped = worker.PopLastResult();

            if (popped != null)
            {
                var pt = step0;
                step0 = step1;
                step1 = popped;
                worker.AddToFreeList(pt);
            }
        }
    }

    /// <summary>
    /// The first call, made by the constructor, starts the worker on a background thread, which
    /// does not keep the process alive; later calls only request a reset.
    /// </summary>
    public void Reset()
    {
        if (worker == null)
        {
            // First reset
            worker = new Worker(config);
            thread = new Thread(worker.DoWork);
            thread.IsBackground = true;
            thread.Start();
        }
        else
        {
            worker.TriggerReset();
        }
    }

    /// <summary>
    /// pos is normalised and truncated to a cell: (0.5, 0.25) on a 64 x 32 grid gives (32, 8).
    /// scale only chooses enable or disable; power_ is the strength passed on. The pump stays on
    /// only if this is called again before two Updates pass.
    /// </summary>
    public void Pump2(Vector2 pos, float power_, float scale)
    {
        int x = (int)(pos.x * Width);
        int y = (int)(pos.y * Height);

        if (scale > 0.0f)
        {
            worker.EnablePump(x, y, power_);

            Thread.Sleep(0);
        }
        else
            worker.DisablePump();
    }

    /// <summary>
    /// Clamping keeps cx + 1 at most Width - 1 and cy + 1 at most Height - 1, so all four samples
    /// are visible cells. Example: (3.25, 1.5) gives cx 3, cy 1, deltaX 0.25, deltaY 0.5.
    /// </summary>
    private float Bilerp(float[] source, float posX, float posY)
    {
        posX = Mathf.Clamp(posX, 0.0f, Width - 1.0005f);
        posY = Mathf.Clamp(posY, 0.0f, Height - 1.0005f);

        int cx = (int)(posX);
        int cy = (int)(posY);

        float deltaX = posX - cx;
        float deltaY = posY - cy;

        int index = (cx + 1) + (cy + 1) * RowSize;

        // block01 is the (x + 1, y + 1) sample and block11 the (x, y + 1) one; the weights below
        // match those positions.
        float block00 = source[index + 0];
        float block10 = source[index + 1];
        float block01 = source[index + 1 + RowSize];
        float block11 = source[index + RowSize];

        float value =
            block00 * (1.0f - deltaX) * (1.0f - deltaY) +
            block10 * (deltaX) * (1.0f - deltaY) +
            block01 * (deltaX) * deltaY +
            block11 * (1.0f - deltaX) * (deltaY);

        return value;
    }
}
