/*
 * Minimises F, a paraboloid in two variables, with the genetic algorithm and prints the result.
 * Main seeds a 50-member population drawn by CreatePop and scored by F. It then runs rounds that
 * breed two candidates and report their F values. The run ends after 300 rounds without progress.
 */
using System;
using pmGeneticAlgorithm;

namespace Example
{
    class Program
    {
        static double F(double[] p)
        {
            // The lowest value is 0, at (-2.3, 0.7). That point lies inside the [-5, 5] bounds and
            // on the 0.1 step grid, so the search can reach it exactly.
            return (p[0] + 2.3) * (p[0] + 2.3) + (p[1] - 0.7) * (p[1] - 0.7);
        }

        static void Main(string[] args)
        {
            GeneticAlgorithm ga = new GeneticAlgorithm(new[] { 5.0, 5.0 }, new[] { -5.0, -5.0 }, new[] { 0.1, 0.1 }, true, 0.1, 50);
            double[][] pops = ga.CreatePop(50);
            double[] fitness = new double[pops.Length];
            for (int i = 0; i < pops.Length; i++)
                fitness[i] = F(pops[i]);
            ga.SetInitialPop(pops, fitness);

            // The loop has no cap on its total number of rounds, so it ends only through the
            // NoProgressInRounds counter.
            while (ga.NoProgressInRounds < 300)
            {
                double[][] two = ga.GetNextTwoSolutions(0);
                ga.SetFitnessForForTwoSolutions(two, new[] { F(two[0]), F(two[1]) });
            }

            double[] best = ga.BestSolution;
            Console.WriteLine("Minimising (x+2.3)^2 + (y-0.7)^2 over [-5, 5] with step 0.1");
            Console.WriteLine("Best solution:    ({0}, {1})", best[0], best[1]);
            Console.WriteLine("Best fitness:     {0}", ga.BestFitness);
            Console.WriteLine("Rounds:           {0}", ga.TotalRounds);
            Console.WriteLine("Average progress: {0}", ga.AverageProgress);
            Console.WriteLine("Running time:     {0:F3} s", ga.TotalRunningTime);
        }
    }
}
