/*
 * Cuts triangular relief notches into a pattern's seam-allowance outline and adds engraved
 * alignment ticks, changing the shared AllowanceResult in place. Candidate points come from the
 * manual list plus evenly spaced samples on curved stitch segments, kept only when the segment's
 * curvature has a positive dot product with the direction TryInward gives. Each candidate is aimed
 * at the nearest allowance edge, shortened to keep the bridge clearance, and subtracted from the
 * allowance material only after area, clearance, overlap and topology checks pass. When at least
 * one notch is made, Cut is rebuilt from the notched material. Every skip is logged to Report.
 */
namespace TabbyCat.Helpers;

using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

public static class ReliefGeometry
{
    public static void Apply(Brep panel, PatternGeometry.AllowanceResult result, IEnumerable<Point3d> manual, double depth, double bridge, double mouthWidth, double spacing, IEnumerable<Point3d> alignment, double tickLength, double tolerance)
    {
        // Bridge must exceed tolerance because it is the material kept between each notch tip and
        // the stitch line.
        if ((new[] { depth, bridge, mouthWidth, spacing, tickLength }).Any(v=>!double.IsFinite(v))||depth<0||bridge<=tolerance||mouthWidth<0||spacing<0||tickLength<0) throw new ArgumentException("Relief and alignment dimensions must be finite and nonnegative; stitch clearance must exceed tolerance.");
        // This plane, from the first face, is the reference for every planar Boolean, containment
        // and overlap test below.
        panel.Faces[0].TryGetPlane(out Plane sewingPlane,tolerance);
        var alignmentPoints=alignment.ToList(); var positions=new List<Point3d>();
        // Points within tolerance of an accepted point are dropped as duplicates. Adding the 251st
        // distinct point throws rather than truncating.
        void Add(Point3d point){if(!point.IsValid){result.Report.Add("Invalid relief point skipped.");return;} if(!positions.Any(p=>p.DistanceTo(point)<=tolerance))positions.Add(point); if(positions.Count>250)throw new ArgumentException("More than 250 relief points on one pattern. Increase spacing or split the pattern.");}
        foreach(var point in manual)Add(point);
        // Automatic sampling runs only when mouth width, spacing and depth all exceed tolerance;
        // manual points are still collected otherwise.
        if(mouthWidth>tolerance&&spacing>tolerance&&depth>tolerance)
            foreach(var source in result.Stitch)
        {
            // A curve that yields no segments is sampled whole through a copy, so the finally
            // block can dispose every entry.
            Curve[] segments=source.DuplicateSegments(); if(segments.Length==0)segments=new[]{source.DuplicateCurve()};
            try{
            foreach(var segment in segments){
                // Samples sit at segment midpoints, e.g. length 100 and spacing 30 give count 3 at
                // arc lengths 16.7, 50 and 83.3.
                if(segment.IsLinear(tolerance))continue; double length=segment.GetLength(); int count=(int)Math.Min(251,Math.Floor(length/spacing));
                // On open segments a sample closer than mouthWidth to either end is skipped, so
                // mouthWidth 20 drops the 16.7 sample above.
                for(int i=0;i<count;i++){double t=length*(i+.5)/count;if(!segment.IsClosed&&Math.Min(t,length-t)<mouthWidth)continue;if(!segment.LengthParameter(t,out double u))continue;Point3d point=segment.PointAt(u);if(PatternGeometry.TryInward(panel,segment,point,sewingPlane,tolerance,out Vector3d direction)&&segment.CurvatureAt(u)*direction>1e-9)Add(point);}
            }
            }finally{foreach(var c in segments)c.Dispose();}
        }
        // The cut outlines must form exactly one planar region. Otherwise all copies are disposed
        // before throwing.
        var allowance=result.Cut.Select(c=>c.DuplicateCurve()).ToList(); var allowanceMaterial=Brep.CreatePlanarBreps(result.Cut,tolerance); if(allowanceMaterial==null||allowanceMaterial.Length!=1){foreach(var c in allowance)c.Dispose();if(allowanceMaterial!=null)foreach(var b in allowanceMaterial)b.Dispose();throw new ArgumentException("Cannot form the allowance material for relief cuts.");}
        Brep material=allowanceMaterial[0]; int performed=0;
        try{
        if(mouthWidth>tolerance&&depth>tolerance)foreach(var point in positions){
            // A notch within mouthWidth plus tolerance of a valid alignment point would remove the
            // material the pin needs.
            if(alignmentPoints.Any(p=>p.IsValid&&p.DistanceTo(point)<mouthWidth+tolerance)){result.Report.Add($"Relief at {point} skipped to retain material around a pinning alignment mark.");continue;}
            var edges=result.Stitch.Where(c=>{double u;return c.ClosestPoint(point,out u)&&c.PointAt(u).DistanceTo(point)<=tolerance;}).ToList();
            // A corner touching two stitch curves has no single inward direction, so exactly one
            // matching curve is required.
            if(edges.Count!=1||!PatternGeometry.TryInward(panel,edges[0],point,sewingPlane,tolerance,out Vector3d inward)){result.Report.Add($"Relief at {point} skipped: point is off the stitch boundary or has an ambiguous corner direction.");continue;}
            // The ray runs opposite to inward, and its length exceeds the panel's diagonal, so it
            // reaches any allowance edge.
            using var ray=new LineCurve(point,point-inward*(panel.GetBoundingBox(true).Diagonal.Length+depth*10+mouthWidth*10));
            // Only point hits lying more than tolerance outward count, so the start point itself
            // is never chosen as the entry.
            var nearest=allowance.SelectMany(c=>Intersection.CurveCurve(ray,c,tolerance,tolerance))
                .Where(h=>h.IsPoint&&(h.PointA-point)*-inward>tolerance).Select(h=>h.PointA).OrderBy(p=>p.DistanceTo(point)).ToList();
            if(nearest.Count==0){result.Report.Add($"Relief at {point} skipped: no allowance edge found.");continue;}
            // Depth is capped to leave the bridge: with entry 5 away, bridge 2 and depth 4, the
            // notch depth becomes 3.
            Point3d entry=nearest[0]; double actualDepth=Math.Min(depth,entry.DistanceTo(point)-bridge);
            if(actualDepth<=tolerance){result.Report.Add($"Relief at {point} skipped: insufficient stitch clearance.");continue;}
            Vector3d inPlane=Vector3d.CrossProduct(sewingPlane.Normal,inward); inPlane.Unitize();
            // The apex lies outside the material. The half-width is scaled so the triangle is
            // exactly mouthWidth wide at the entry edge: mouthWidth 4 and depth 3 give apex 4 and
            // apexHalf 4.67.
            double apex=Math.Max(mouthWidth,actualDepth), apexHalf=mouthWidth*.5*(actualDepth+apex)/actualDepth;
            Point3d tip=entry+inward*actualDepth,left=entry-inward*apex-inPlane*apexHalf,right=entry-inward*apex+inPlane*apexHalf;
            // The intersection is the exact region the notch would remove, used for checks before
            // anything is subtracted.
            using var tri=new PolylineCurve(new[]{tip,left,right,tip});using var triBrep=PlanarChecks.Region(tri,tolerance);var intersection=Brep.CreatePlanarIntersection(material,triBrep,sewingPlane,tolerance);
            if(intersection==null)throw new ArgumentException("Rhino could not verify a relief cut.");bool valid=intersection.Length==1;var inbound=new List<Curve>();
            try{
            // Valid requires one piece with area above tolerance squared and no more than
            // tolerance squared of overlap with the panel.
            foreach(var piece in intersection)inbound.AddRange(PatternGeometry.Boundaries(piece));if(valid){using var intersectionArea=AreaMassProperties.Compute(intersection[0]);valid=intersectionArea!=null&&intersectionArea.Area>tolerance*tolerance&&PlanarChecks.Overlap(panel,intersection[0],sewingPlane,tolerance)<=tolerance*tolerance;}
            // A failed distance query counts as invalid, just like a boundary closer than bridge
            // minus tolerance to a stitch curve.
            foreach(var curve in inbound)foreach(var stitch in result.Stitch){double d;if(!Curve.GetDistancesBetweenCurves(curve,stitch,tolerance*.1,out _,out _,out _,out d,out _,out _)||d<bridge-tolerance)valid=false;}
            // Crossing or nesting with a previously accepted relief region rejects this notch.
            foreach(var curve in inbound)foreach(var prior in result.ReliefRegions){if(Intersection.CurveCurve(curve,prior,tolerance,tolerance).Count>0||prior.Contains(curve.PointAtStart,sewingPlane,tolerance)==PointContainment.Inside||curve.Contains(prior.PointAtStart,sewingPlane,tolerance)==PointContainment.Inside)valid=false;}
            if(!valid){result.Report.Add($"Relief at {point} skipped: insufficient clearance or overlapping relief.");continue;}
            var difference=Brep.CreatePlanarDifference(material,triBrep,sewingPlane,tolerance);
            if(difference==null)throw new ArgumentException("Rhino could not subtract a relief notch.");
            // Comparing loop counts with the panel rejects a notch that would split the material
            // or open or close a hole.
            if(difference.Length!=1||!difference[0].IsValid||difference[0].Loops.Count!=panel.Loops.Count){foreach(var p in difference)p.Dispose();result.Report.Add($"Relief at {point} skipped: would split material or change hole topology.");continue;}
            using var before=AreaMassProperties.Compute(material);
            using var after=AreaMassProperties.Compute(difference[0]);
            using var removedArea=AreaMassProperties.Compute(intersection[0]);
            // Material area before, minus the area after, must equal the removed area within a
            // small absolute or relative margin.
            if(before==null||after==null||removedArea==null||Math.Abs(before.Area-after.Area-removedArea.Area)>Math.Max(tolerance*tolerance*10,before.Area*1e-8)){difference[0].Dispose();throw new ArgumentException("Could not verify the area removed by a relief notch.");}
            // The old material is disposed and the new piece takes ownership, so later notches cut
            // the updated shape.
            material.Dispose();material=difference[0];performed++;
            foreach(var c in inbound)result.ReliefRegions.Add(c.DuplicateCurve());
            if(actualDepth<depth-tolerance)result.Report.Add($"Relief at {point} shortened to maintain stitch clearance.");
            }finally{foreach(var p in intersection)p.Dispose();foreach(var curve in inbound)curve.Dispose();}
        }
        // The notched material must still contain the whole original panel before Cut is replaced
        // by its boundaries.
        if(performed>0)using(var original=AreaMassProperties.Compute(panel)){if(original==null||Math.Abs(PlanarChecks.Overlap(panel,material,sewingPlane,tolerance)-original.Area)>Math.Max(tolerance*tolerance,original.Area*1e-8))throw new ArgumentException("Relief cuts failed original-pattern preservation check.");foreach(var old in result.Cut)old.Dispose();result.Cut.Clear();result.Cut.AddRange(PatternGeometry.Boundaries(material));
        foreach(var c in result.Cut)c.SetUserString("TabbyCat.Operation","Cut");}
        // Ticks are deduplicated within tolerance and need a single stitch curve plus a line that
        // fits inside the Cut outline.
        var emittedTicks=new List<Point3d>(); if(tickLength>tolerance)foreach(var point in alignmentPoints){
        if(!point.IsValid||emittedTicks.Any(p=>p.DistanceTo(point)<=tolerance))continue;emittedTicks.Add(point);
        var edges=result.Stitch.Where(c=>{double u;return c.ClosestPoint(point,out u)&&c.PointAt(u).DistanceTo(point)<=tolerance;}).ToList();
        if(edges.Count!=1||!PatternGeometry.TryInward(panel,edges[0],point,sewingPlane,tolerance,out Vector3d tickInward)){result.Report.Add($"Alignment tick at {point} skipped: point is off the stitch boundary or ambiguous.");continue;}
        var tick=new LineCurve(point,point-tickInward*tickLength);if(!PlanarChecks.CurveInMaterial(tick,result.Cut,sewingPlane,tolerance)){tick.Dispose();result.Report.Add($"Alignment tick at {point} skipped: reduce tick length to fit the allowance.");continue;}tick.SetUserString("TabbyCat.Operation","Engrave");result.AlignmentTicks.Add(tick);
    }
        // The summary appears only when relief cutting was enabled, even if no notch was made.
        if(mouthWidth>tolerance&&depth>tolerance)result.Report.Add($"Relief summary: {performed} triangular relief notches integrated into Cut outlines from {positions.Count} candidates. Relief regions are preview only; do not cut them again.");
        }finally{material.Dispose();foreach(var c in allowance)c.Dispose();}
    }
}
