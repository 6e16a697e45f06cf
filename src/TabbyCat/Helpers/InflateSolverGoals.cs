/*
 * Creates Kangaroo goals: a pressure goal on one triangle of mesh vertices, with its particle
 * indices set to those vertex indices, and an anchor fixing a vertex at a point with maximum
 * weight.
 */
using System;
using KangarooSolver;
using KangarooSolver.Goals;
using Rhino.Geometry;

namespace TabbyCat.Helpers;

public static class InflateSolverGoals
{
    public static Pressure PressureTriangle(Point3d[] vertices, int a, int b, int c, double pressure)
    {
        // The uint casts reject negative and out-of-range indices in one test each.
        if (vertices == null || (uint)a >= vertices.Length || (uint)b >= vertices.Length || (uint)c >= vertices.Length || a == b || b == c || c == a)
        {
            throw new ArgumentException("Pressure face must reference three distinct mesh vertices.");
        }
        var goal = new Pressure(new[] { vertices[a], vertices[b], vertices[c] }, pressure);
        goal.PIndex = new[] { a, b, c };
        return goal;
    }

    public static Anchor FixedAnchor(int index, Point3d point) => new(index, point, double.MaxValue);
}
