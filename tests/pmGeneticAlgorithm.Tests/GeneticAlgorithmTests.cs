/*
 * These xUnit tests check GeneticAlgorithm through its public calls. They cover candidate creation
 * on the step grid, dropping repeats and ranking when the population is seeded, and breeding new
 * in-bounds pairs. They also cover ranking reported pairs, minimising against maximising, and the
 * run statistics. Most tests seed through SetInitialPop and then alternate GetNextTwoSolutions
 * with SetFitnessForForTwoSolutions, which is the same order the example program uses.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace pmGeneticAlgorithm.Tests
{
    public class GeneticAlgorithmTests
    {
        static readonly double[] Max = { 10.0, 2.0 };
        static readonly double[] Min = { 0.0, 0.5 };
        static readonly double[] Step = { 0.1, 0.01 };

        static double Fitness(double[] p)
        {
            // The lowest value is 0, at (3.0, 1.2), which lies inside Max and Min. Every score it
            // gives is zero or more.
            return (p[0] - 3.0) * (p[0] - 3.0) + (p[1] - 1.2) * (p[1] - 1.2);
        }

        /// <summary>
        /// Seeds a minimising instance with n random candidates scored by Fitness. The maxNumPop
        /// argument goes in as the sixth constructor argument.
        /// </summary>
        static GeneticAlgorithm Loaded(int n, int maxNumPop)
        {
            GeneticAlgorithm ga = new GeneticAlgorithm(Max, Min, Step, true, 0.1, maxNumPop);
            double[][] pops = ga.CreatePop(n);
            ga.SetInitialPop(pops, pops.Select(Fitness).ToArray());
            return ga;
        }

        /// <summary>
        /// Max and Min are both 2.3, so 2.3 is the only value a candidate can take. This covers the
        /// degenerate case.
        /// </summary>
        static GeneticAlgorithm OneValue()
        {
            return new GeneticAlgorithm(new[] { 2.3 }, new[] { 2.3 }, new[] { 0.01 }, true, 0.1, 50);
        }

        static void AssertInBounds(double[] p)
        {
            Assert.Equal(Max.Length, p.Length);
            for (int j = 0; j < p.Length; j++)
                Assert.InRange(p[j], Min[j], Max[j]);
        }

        [Fact]
        public void CreatePopDrawsCandidatesInsideTheBoundsOnTheStepGrid()
        {
            GeneticAlgorithm ga = new GeneticAlgorithm(Max, Min, Step, true, 0.1, 50);
            double[][] pops = ga.CreatePop(40);

            Assert.Equal(40, pops.Length);
            foreach (double[] p in pops)
            {
                AssertInBounds(p);
                for (int j = 0; j < p.Length; j++)
                    Assert.Equal(Math.Round(p[j] / Step[j]), p[j] / Step[j], 6);
            }
            // A range holding a single value must yield exactly that value.
            Assert.Equal(new[] { 2.3 }, OneValue().CreatePop(1)[0]);
        }

        [Fact]
        public void SetInitialPopSkipsRepeatsAndRanksTheBestFirst()
        {
            GeneticAlgorithm ga = new GeneticAlgorithm(Max, Min, Step, true, 0.1, 50);
            double[][] pops = { new[] { 1.0, 1.0 }, new[] { 2.0, 1.5 }, new[] { 1.0, 1.0 }, new[] { 4.0, 0.5 } };

            // {1, 1} appears twice, with fitness 5.0 and then 0.0. The expected size of 3 and best
            // fitness of 2.0 show that the first entry is kept. Had the 0.0 entry been kept, {1,
            // 1} would rank first.
            ga.SetInitialPop(pops, new[] { 5.0, 2.0, 0.0, 9.0 });

            Assert.Equal(3, ga.PopulationSize);
            Assert.Equal(new[] { 2.0, 1.5 }, ga.BestSolution);
            Assert.Equal(2.0, ga.BestFitness);
        }

        [Fact]
        public void GetNextTwoSolutionsBreedsTwoNewDistinctCandidatesInsideTheBounds()
        {
            GeneticAlgorithm ga = Loaded(3000, 5000);

            for (int call = 0; call < 5; call++)
            {
                double[][] two = ga.GetNextTwoSolutions(0);

                Assert.Equal(2, two.Length);
                AssertInBounds(two[0]);
                AssertInBounds(two[1]);
                Assert.NotEqual(two[0], two[1]);
                // A child must differ from every member already ranked, not only from its sibling.
                for (int k = 0; k < ga.PopulationSize; k++)
                {
                    Assert.NotEqual(ga.KthBestSolution(k), two[0]);
                    Assert.NotEqual(ga.KthBestSolution(k), two[1]);
                }
            }

            GeneticAlgorithm one = OneValue();
            one.SetInitialPop(one.CreatePop(1), new[] { 1.0 });
            // The one-value population leaves no distinct child to make. The test only requires
            // that the call returns within 60 seconds.
            Assert.True(Task.Run(() => one.GetNextTwoSolutions(0)).Wait(60000));
        }

        [Fact]
        public void SetFitnessRanksTheNewPairKeepsTheLargestPopulationAndReportsARepeat()
        {
            GeneticAlgorithm ga = Loaded(6, 6);
            for (int round = 0; round < 10; round++)
            {
                double[][] pair = ga.GetNextTwoSolutions(0);
                ga.SetFitnessForForTwoSolutions(pair, new[] { Fitness(pair[0]), Fitness(pair[1]) });
                // The population of six, capped at 6, must stay between 1 and 6 members after each
                // of the ten rounds.
                Assert.InRange(ga.PopulationSize, 1, 6);
            }

            double[][] two = ga.GetNextTwoSolutions(0);
            // Every Fitness score is zero or more, so a fitness of -1.0 must put two[0] at the
            // top.
            ga.SetFitnessForForTwoSolutions(two, new[] { -1.0, -0.5 });
            Assert.Equal(two[0], ga.BestSolution);
            Assert.Equal(-1.0, ga.BestFitness);
            int size = ga.PopulationSize;

            // Console output is captured so the duplicate-key message can be checked. It is
            // restored in finally so that later tests still write to the real console.
            TextWriter stdout = Console.Out;
            StringWriter written = new StringWriter();
            Console.SetOut(written);
            try
            {
                // The same pair is reported twice more, the second time with worse scores. The
                // first line should print the duplicate message.
                ga.SetFitnessForForTwoSolutions(two, new[] { -1.0, -0.5 });
                ga.SetFitnessForForTwoSolutions(two, new[] { 7.0, 8.0 });
            }
            finally
            {
                Console.SetOut(stdout);
            }

            Assert.Contains("The key is duplicate.", written.ToString());
            // Repeats must not grow the population. Also, two[0] must not turn up at rank 2, so
            // the 7.0 score is not ranked in.
            Assert.Equal(size, ga.PopulationSize);
            Assert.NotEqual(two[0], ga.KthBestSolution(2));
        }

        [Fact]
        public void MaximiseRanksTheHighestFitnessFirstForKthBest()
        {
            // The false flag selects maximising, so the highest fitness ranks first.
            GeneticAlgorithm ga = new GeneticAlgorithm(Max, Min, Step, false, 0.1, 50);

            ga.SetInitialPop(new[] { new[] { 1.0, 1.0 }, new[] { 2.0, 1.0 }, new[] { 3.0, 1.0 } }, new[] { 10.0, 30.0, 20.0 });

            Assert.Equal(new[] { 2.0, 1.0 }, ga.KthBestSolution(0));
            Assert.Equal(new[] { 3.0, 1.0 }, ga.KthBestSolution(1));
            Assert.Equal(new[] { 1.0, 1.0 }, ga.KthBestSolution(2));
            Assert.Equal(new[] { 30.0, 20.0, 10.0 }, new[] { ga.KthBestFitness(0), ga.KthBestFitness(1), ga.KthBestFitness(2) });
            Assert.Equal(30.0, ga.BestFitness);
        }

        [Fact]
        public void NegativeValuesAreReadBackAsGiven()
        {
            GeneticAlgorithm ga = new GeneticAlgorithm(new[] { 5.0, 5.0 }, new[] { -5.0, -5.0 }, new[] { 0.1, 0.1 }, true, 0.1, 50);
            ga.SetInitialPop(new[] { new[] { -1.5, 0.3 }, new[] { -2.3, -0.7 } }, new[] { 3.0, 1.0 });
            // The ascending fitnesses 0.5, 1, 2 and 3 put the two added candidates first and
            // third. The coordinates are compared to nine decimals, so negative values must come
            // back as given.
            ga.SetFitnessForForTwoSolutions(new[] { new[] { -3.1, -4.9 }, new[] { 0.4, -0.2 } }, new[] { 0.5, 2.0 });

            double[][] expected = { new[] { -3.1, -4.9 }, new[] { -2.3, -0.7 }, new[] { 0.4, -0.2 }, new[] { -1.5, 0.3 } };
            for (int k = 0; k < expected.Length; k++)
            {
                Assert.Equal(expected[k][0], ga.KthBestSolution(k)[0], 9);
                Assert.Equal(expected[k][1], ga.KthBestSolution(k)[1], 9);
            }
            Assert.Equal(new[] { 0.5, 1.0, 2.0, 3.0 }, new[] { ga.KthBestFitness(0), ga.KthBestFitness(1), ga.KthBestFitness(2), ga.KthBestFitness(3) });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheRunCountsRoundsRoundsSinceTheLastNewBestAndAverageProgress(bool minimize)
        {
            // In the maximising run the sign negates every fitness, so the same figures test both
            // directions.
            double sign = minimize ? 1.0 : -1.0;
            GeneticAlgorithm ga = new GeneticAlgorithm(Max, Min, Step, minimize, 0.1, 50);
            ga.SetInitialPop(new[] { new[] { 1.0, 1.0 }, new[] { 2.0, 1.0 } }, new[] { 10.0 * sign, 20.0 * sign });
            double[][] rounds = { new[] { 6.0, 30.0 }, new[] { 40.0, 5.0 }, new[] { 50.0, 60.0 } };

            // The best goes from 10 to 6 to 5 (with signs applied). Round three's 50 and 60
            // improve nothing. The expected 2.5 equals the mean of the two gains, 4 and 1.
            foreach (double[] fitness in rounds)
                ga.SetFitnessForForTwoSolutions(ga.GetNextTwoSolutions(0), new[] { fitness[0] * sign, fitness[1] * sign });

            Assert.Equal(3, ga.TotalRounds);
            Assert.Equal(2, ga.NoProgressInRounds);
            Assert.Equal(5.0 * sign, ga.BestFitness);
            Assert.Equal(2.5, ga.AverageProgress, 9);
        }
    }
}
