/*
 * Runs a steady-state genetic algorithm over bounded numeric variables whose objective the caller
 * evaluates. Each variable is scaled by a power of ten to an integer, and crossover and mutation
 * work on the bits of those integers. The sorted list Q holds the population best first, and
 * varHash holds the same integer arrays so duplicates are rejected; the two must change together.
 * Callers take CreatePop, score it and pass it to SetInitialPop, then repeatedly take
 * GetNextTwoSolutions, score both and return them through SetFitnessForForTwoSolutions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace pmGeneticAlgorithm
{
    /// <summary>
    /// Pairs a scaled integer solution with its fitness, stored negated when maximizing, so a
    /// smaller value is better and ascending order puts the best first.
    /// </summary>
    class Variables : IComparable<Variables>
    {
        public int[] var;
        public double fitness;
        
        public Variables(int[] _var, double fitness, bool minimize)
        {
            // Copies the input so later changes to the caller's array cannot alter a key already
            // held in Q or varHash.
            var = new int[_var.Length];
            _var.CopyTo(var, 0);
            this.fitness = fitness;
            if (!minimize) this.fitness = -this.fitness;
        }
        /// <summary>
        /// Orders by fitness, then element by element, so two different solutions with equal
        /// fitness still compare unequal and can both sit in the SortedList, which rejects equal
        /// keys.
        /// </summary>
        public int CompareTo(Variables b)
        {
            int ret = 0;
            ret = this.fitness.CompareTo(b.fitness);
            if (ret != 0) return ret;
            for (int i = 0; i < var.Length; i++)
            {
                ret = var[i].CompareTo(b.var[i]);
                if (ret != 0) return ret;
            }
            return 0;
        }
    }
    /// <summary>
    /// Treats int arrays as equal by content, so varHash finds a solution whichever array instance
    /// holds it.
    /// </summary>
    class ArrayComparer : System.Collections.IEqualityComparer
    {
        public ArrayComparer()
        {
        }


        #region IEqualityComparer Members

        public new bool Equals(object x, object y)
        {

            int[] a = (int[])x;
            int[] b = (int[])y;

            if (a.Length != b.Length || a == null || b == null)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        public int GetHashCode(object obj)
        {
            int[] data = (int[])obj;
            // Hashes the decimal digits of all elements joined together; [1,23] and [12,3] share a
            // hash, and Equals then tells them apart.
            string s = string.Empty;
            foreach (var d in data)
                s += d.ToString();
            return s.GetHashCode();
        }
        #endregion
    }

    public class GeneticAlgorithm
    {
        int[] maxVar;
        int[] minVar;
        int[] step;
        /// <summary>
        /// Number of low-order bits per variable that the crossover point and mutation can reach.
        /// </summary>
        int[] lstCrossPos;
        /// <summary>
        /// Per-variable power of ten; a caller's value times div is the internal integer, and an
        /// internal integer divided by div is the caller's value.
        /// </summary>
        double[] div;
        Hashtable varHash;
        bool Minimize;
        double mutationPB;
        int cntVar;
        int maxNumPop;
        /// <summary>
        /// Size of each improvement of the best fitness in the internal sign convention, so entries
        /// are positive.
        /// </summary>
        List<double> progress;
        int totalRounds;
        double lastBest;
        int lastBestRound;
        DateTime startTime;
        /// <summary>
        /// Population sorted best first; the bool values are always true, so the list works as a
        /// sorted set.
        /// </summary>
        SortedList<Variables, bool> Q;
        public int PopulationSize
        {
            get
            {
                return Q.Count;
            }
        }
        System.Random r;
        public double[] KthBestSolution(int k)
        {
            return Convert(Q.Keys[k].var);
        }
        public double KthBestFitness(int k)
        {
            if (Minimize)
                return Q.Keys[k].fitness;
            else return -Q.Keys[k].fitness;
        }
        public int NoProgressInRounds {
            get
            {
                // Rounds since the last call that improved the best fitness.
                return totalRounds - lastBestRound;
            }
        }
        public double[] BestSolution
        {
            get
            {
                return Convert(Q.Keys[0].var);
            }
        }
        public double BestFitness
        {
            get
            {
                if (Minimize)
                    return Q.Keys[0].fitness;
                else return -Q.Keys[0].fitness;
            }
        }
        public double TotalRunningTime
        {
            get
            {
                return DateTime.Now.Subtract(startTime).TotalSeconds;
            }
        }
        public double AverageProgress
        {
            get
            {
                double avg = 0.0;
                foreach (var d in progress)
                    avg += d;
                // With no improvements yet this is 0.0/0, which gives NaN.
                return avg / progress.Count;
            }
        }
        public int TotalRounds
        {
            get
            {
                return totalRounds;
            }
        }
        public GeneticAlgorithm(double[] maxVar, double[] minVar, double[] step, bool Minimize, double mutationPB, int maxNumPop)
        {
            startTime = DateTime.Now;
            this.Minimize = Minimize;
            this.mutationPB = mutationPB;
            this.cntVar = maxVar.Length;
            this.maxNumPop = maxNumPop;
            this.maxVar = new int[cntVar];
            this.minVar = new int[cntVar];
            this.step = new int[cntVar];
            this.div = new double[cntVar];
            this.lstCrossPos = new int[cntVar];
            this.varHash = new Hashtable(new ArrayComparer());
            this.Q = new SortedList<Variables, bool>();
            // Seeds from the millisecond component of the clock, so only 1000 seeds are possible.
            this.r = new Random(DateTime.Now.Millisecond);
            this.progress = new List<double>();
            // For step, min and max separately, finds the smallest power of ten that makes the
            // value whole within 1E-7, then keeps the largest. Example: step 0.25, min -1.5 and
            // max 3 give 100, 10 and 1, so div is 100, the range becomes -150..300 and the step
            // 25.
            double div1 = 0.0, div2 = 0.0, div3 = 0.0;
            for (int i = 0; i < step.Length; i++)
            {
                div1 = 1.0;
                while (Math.Abs(step[i] * div1 - (int)(step[i] * div1)) > 1E-7)
                    div1 *= 10.0;
                div2 = 1.0;
                while (Math.Abs(minVar[i] * div2 - (int)(minVar[i] * div2)) > 1E-7)
                    div2 *= 10.0;
                div3 = 1.0;
                while (Math.Abs(maxVar[i] * div3 - (int)(maxVar[i] * div3)) > 1E-7)
                    div3 *= 10.0;

                div[i] = Math.Max(div1, div2);
                div[i] = Math.Max(div[i], div3);
                this.maxVar[i] = (int)Math.Round(maxVar[i] * div[i]);
                this.minVar[i] = (int)Math.Round(minVar[i] * div[i]);
                this.step[i] = (int)(step[i] * div[i]);
                int tmp = Math.Max(Math.Abs(this.maxVar[i]), Math.Abs(this.minVar[i]));
                // Bits needed for the larger magnitude: for 300, log2 is about 8.2, which gives 9.
                this.lstCrossPos[i] = (int)(Math.Log(tmp) / Math.Log(2)) + 1;
            }
            
            totalRounds = 0;
            lastBestRound = 0;
        }
        public double[][] GetNextTwoSolutions(int tmpNotUserd)
        {
            // Both parents come from the best part of the sorted population and may be the same
            // individual.
            Variables parentA = Selection();
            Variables parentB = Selection();

            int[][] ret = new int[2][];
            CreateOffsprings(parentA.var, parentB.var, out ret[0], out ret[1]);

            double[][] ret2 = new double[2][];
            ret2[0] = Convert(ret[0]);
            ret2[1] = Convert(ret[1]);
            return ret2;
        }

        private void CreateOffsprings(int[] dPa, int[] dPb, out int[] dCa, out int[] dCb)
        {
            // The outer loop redraws the whole pair while either child is already in the
            // population or the two are identical, giving up after 1,000,000 tries and returning
            // the last pair anyway.
            int tries = 0;
            do
            {
                dCa = new int[cntVar];
                dCb = new int[cntVar];
                for (int i = 0; i < cntVar; i++)
                {
                    // An empty or inverted range pins the variable to minVar.
                    if (maxVar[i] <= minVar[i])
                    {
                        dCa[i] = minVar[i];
                        dCb[i] = minVar[i];
                        continue;
                    }
                    // Starting at int.MaxValue puts both children out of range whenever maxVar is
                    // below it, so the crossover runs at least once.
                    int tmp1 = int.MaxValue;
                    int tmp2 = int.MaxValue;
                    dCa[i] = tmp1;
                    dCb[i] = tmp2;
                    while (dCa[i] < minVar[i] || dCa[i] > maxVar[i] || dCb[i] < minVar[i] || dCb[i] > maxVar[i])
                    {
                        CrossMutation(lstCrossPos[i], dPa[i], dPb[i], out tmp1, out tmp2);
                        // A child already in range is kept, and only the out-of-range one takes
                        // the new draw.
                        if (dCa[i] < minVar[i] || dCa[i] > maxVar[i])
                            dCa[i] = tmp1;
                        if (dCb[i] < minVar[i] || dCb[i] > maxVar[i])
                            dCb[i] = tmp2;
                    }
                }
            }
            while ((varHash.ContainsKey(dCa) || varHash.ContainsKey(dCb)||CompareArray(dCa,dCb)==0) && ++tries < 1000000);

        }

        /// <summary>
        /// Returns 0 when the arrays are equal and 1 otherwise; it tests equality and does not
        /// order.
        /// </summary>
        private int CompareArray(int[] dCa, int[] dCb)
        {
            for (int i = 0; i < cntVar; i++)
                if (dCa[i] != dCb[i]) return 1;
            return 0;
        }

        public void SetFitnessForForTwoSolutions(double[][] twoSolutions, double[] fitness)
        {
            // Rounds the caller's values back onto the integer grid, so the keys match the arrays
            // that were bred.
            Variables v1 = new Variables(Convert(twoSolutions[0]), fitness[0], Minimize);
            Variables v2 = new Variables(Convert(twoSolutions[1]), fitness[1], Minimize);

            // Compares against the current best before inserting, so Q must already hold a
            // solution from SetInitialPop.
            if (v1.fitness < Q.Keys[0].fitness || v2.fitness < Q.Keys[0].fitness)
            {
                this.lastBest = Math.Min(v1.fitness, v2.fitness);
                // Example: best 5.0 and children 4.2 and 6.1 record 0.8 and make 4.2 the new best.
                this.progress.Add(Q.Keys[0].fitness - this.lastBest);
                this.lastBestRound = this.totalRounds;
            }
            try
            {
                // A duplicate is reported and skipped, so Q can grow by zero, one or two.
                if (!varHash.ContainsKey(v1.var))
                {
                    Q.Add(v1, true);
                    varHash.Add(v1.var, true);
                }
                else Console.WriteLine("The key is duplicate.");
                if (!varHash.ContainsKey(v2.var))
                {
                    Q.Add(v2, true);
                    varHash.Add(v2.var, true);
                }
                else Console.WriteLine("The key is duplicate.");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Trims the two worst entries from the end of the ascending order, even when only one
            // was added.
            if (Q.Count > maxNumPop){
                // The hash entry is removed first because its key is read from the entry that
                // RemoveAt then drops.
                varHash.Remove(Q.Keys[Q.Count - 1].var);
                Q.RemoveAt(Q.Count - 1);
                varHash.Remove(Q.Keys[Q.Count - 1].var);
                Q.RemoveAt(Q.Count - 1);
            }
            totalRounds++;
                
        }

        private Variables Selection()
        {
            // Picks uniformly among the best sqrt(Count-1) entries: with 101 solutions the index
            // is 0 to 9.
            int order =(int)(Math.Sqrt(Q.Count-1) * r.NextDouble());
            return Q.Keys[order];
        }
        private void CrossMutation(int lstCrsPos, int dPa, int dPb, out int dCa, out int dCb)
        {
            // On little-endian machines, index i of the BitArray is bit i of the 32-bit integer.
            BitArray bitA = new BitArray(BitConverter.GetBytes(dPa));
            BitArray bitB = new BitArray(BitConverter.GetBytes(dPb));

            BitArray bitCa = new BitArray(bitA.Count);
            BitArray bitCb = new BitArray(bitB.Count);

            // Bits below pos come from the child's own parent.
            int pos = r.Next(1, lstCrsPos);//[1,lastCrossPos)
            for (int i = 0; i < pos; i++)
            {
                bitCa[i] = bitA[i];
                bitCb[i] = bitB[i];
            }
            // Bits from pos up, including the sign bit, come from the other parent.
            for (int i = pos; i < bitCa.Count; i++)
            {
                bitCa[i] = bitB[i];
                bitCb[i] = bitA[i];
            }
            // Mutation flips each of the low lstCrsPos bits independently with probability
            // mutationPB.
            for (int i = 0; i < lstCrsPos; i++)
            {
                if (r.NextDouble() < mutationPB)
                    bitCa[i] = !bitCa[i];
                if (r.NextDouble() < mutationPB)
                    bitCb[i] = !bitCb[i];
            }
            // Only the first four of the eight bytes are written and read back.
            Byte[] byteCa = new Byte[8], byteCb = new Byte[8];
            bitCa.CopyTo(byteCa, 0);
            bitCb.CopyTo(byteCb, 0);

            dCa = BitConverter.ToInt32(byteCa, 0);
            dCb = BitConverter.ToInt32(byteCb, 0);
        }
        public double[][] CreatePop(int n)
        {
            double[][] pops = new double[n][];
            for (int i = 0; i < n; i++)
            {
                pops[i] = new double[cntVar];
                for (int j = 0; j < cntVar; j++)
                {
                    // Draws a whole number of scaled units, inclusive of maxVar, then scales back
                    // to the caller's units.
                    pops[i][j] = (r.Next(minVar[j], maxVar[j] + 1)) / div[j];
                }
            }

            return pops;
        }
        public void SetInitialPop(double[][] pops, double[] fitness)
        {
            for (int i = 0; i < fitness.Length; i++)
            {
                Variables v = new Variables(Convert(pops[i]), fitness[i], Minimize);
                // Duplicates are dropped silently, so the population can end smaller than the
                // number of solutions given.
                if (!varHash.ContainsKey(v.var))
                {
                    Q.Add(v, true);
                    varHash.Add(v.var, true);
                }
            }
        }
        private double[] Convert(int[] p)
        {
            double[] ret = new double[cntVar];
            for (int i = 0; i < cntVar; i++)
                ret[i] = p[i] / div[i];
            return ret;
        }

        private int[] Convert(double[] p)
        {
            int[] ret = new int[cntVar];
            // Example: 1.37 with div 100 becomes 137, and Convert(int[]) turns 137 back into 1.37.
            for (int i = 0; i < cntVar; i++)
                ret[i] = (int)Math.Round(p[i] * div[i]);
            return ret;
        }
    }
}
