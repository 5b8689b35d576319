// Stand-in for LMDotNet (an outside Levenberg-Marquardt library that no registry serves): the
// members the project calls, handing the minimisation on to MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace LMDotNet
{
    public class OptimizationResult
    {
        public OptimizationResult(double[] optimizedParameters) { OptimizedParameters = optimizedParameters; }
        public double[] OptimizedParameters { get; }
    }

    public class LMSolver
    {
        private readonly int _maxIterations;

        public LMSolver(int maxIterations = 1000) { _maxIterations = maxIterations; }

        /// <summary>Fits model(x, p) to the points (xs, ys) by least squares, starting from initialGuess.</summary>
        public OptimizationResult FitCurve(Func<double, double[], double> model, double[] initialGuess, double[] xs, double[] ys)
        {
            return Minimize((p, r) =>
            {
                for (int i = 0; i < xs.Length; i++)
                    r[i] = ys[i] - model(xs[i], p);
            }, initialGuess, xs.Length);
        }

        /// <summary>Minimises the sum of squares of the nResiduals residuals that f writes for the parameters p.</summary>
        public OptimizationResult Minimize(Action<double[], double[]> f, double[] initialGuess, int nResiduals)
        {
            var residuals = new double[nResiduals];
            Func<Vector<double>, Vector<double>> residualOf = p =>
            {
                f(p.ToArray(), residuals);
                return Vector<double>.Build.DenseOfArray(residuals);
            };
            var objective = ObjectiveFunction.NonlinearModel(
                (p, x) => residualOf(p),
                Vector<double>.Build.Dense(nResiduals),
                Vector<double>.Build.Dense(nResiduals, 0.0),
                accuracyOrder: 2);
            var minimizer = new LevenbergMarquardtMinimizer(maximumIterations: _maxIterations);
            var result = minimizer.FindMinimum(objective, Vector<double>.Build.DenseOfArray(initialGuess));
            return new OptimizationResult(result.MinimizingPoint.ToArray());
        }
    }
}
