// Stand-in for KangarooSolver (Daniel Piker's Kangaroo2): a small working replacement. See README.
using Rhino.Geometry;

namespace KangarooSolver
{
    /// <summary>A goal: for its particles (PIndex) it proposes moves and the weight of each move.</summary>
    public interface IGoal
    {
        int[]? PIndex { get; set; }
        Vector3d[] Move { get; }
        double[] Weighting { get; }
        /// <summary>Fills Move and Weighting (one entry per PIndex) from the current particle positions.</summary>
        void Calculate(Point3d[] positions);
    }

    /// <summary>Base of the goals here: Move and Weighting are sized to PIndex.</summary>
    public abstract class GoalObject : IGoal
    {
        private int[]? pIndex;

        public int[]? PIndex
        {
            get => pIndex;
            set { pIndex = value; Move = new Vector3d[value?.Length ?? 0]; Weighting = new double[value?.Length ?? 0]; }
        }

        public Vector3d[] Move { get; private set; } = new Vector3d[0];
        public double[] Weighting { get; private set; } = new double[0];

        public abstract void Calculate(Point3d[] positions);
    }

    /// <summary>Particles moved by goals: each step every goal proposes moves from the current positions, and each
    /// particle moves by the weighted average of the moves acting on it (an infinite or double.MaxValue weight pins it).</summary>
    public class PhysicalSystem
    {
        private readonly List<Point3d> positions = new List<Point3d>();

        public void AddParticle(Point3d position, double mass) => positions.Add(position);
        public Point3d GetPosition(int index) => positions[index];
        public Point3d[] GetPositionArray() => positions.ToArray();

        public void Step(List<IGoal> goals, bool parallel, double threshold)
        {
            var p = positions.ToArray();
            foreach (var g in goals)
            {
                if (g.PIndex == null) throw new InvalidOperationException($"{g.GetType().Name} goal has no particle indices.");
                if (g.PIndex.Any(i => i < 0 || i >= p.Length))
                    throw new IndexOutOfRangeException($"{g.GetType().Name} goal refers to a particle that does not exist.");
            }
            if (parallel) Parallel.ForEach(goals, g => g.Calculate(p));
            else foreach (var g in goals) g.Calculate(p);

            var sum = new Vector3d[p.Length];
            var weight = new double[p.Length];
            var pinSum = new Vector3d[p.Length];
            var pins = new int[p.Length];
            foreach (var g in goals)
            {
                var idx = g.PIndex!;
                for (int k = 0; k < idx.Length; k++)
                {
                    double w = g.Weighting[k];
                    var move = g.Move[k];
                    if (!move.IsValid || double.IsNaN(w) || w <= 0) continue;
                    if (double.IsPositiveInfinity(w) || w == double.MaxValue) { pinSum[idx[k]] += move; pins[idx[k]]++; }
                    else { sum[idx[k]] += move * w; weight[idx[k]] += w; }
                }
            }
            for (int i = 0; i < p.Length; i++)
            {
                var move = pins[i] > 0 ? pinSum[i] / pins[i] : weight[i] > 0 ? sum[i] / weight[i] : Vector3d.Zero;
                positions[i] = p[i] + move;
            }
        }
    }
}
