/*
 * Flattens a joined Brep into one planar panel per face, then hinges panels back together across
 * shared edges and lays the resulting groups out in a row beside the model. Each face is flattened
 * on its own: planar faces are only reoriented, while the others go through Rhino's Unroller, with
 * the edge curves and three mapping dots per edge as following geometry so that each flattened
 * edge keeps three reference markers. Joining walks the candidate seams through a union-find; a
 * seam whose faces already share a root stays split. Otherwise TryConnect aligns the two flattened
 * copies of the edge by their markers, checks their shapes and clearance, and joins the naked
 * edges. The group dictionary is keyed by union-find root, so it is re-keyed after each join.
 */
namespace TabbyCat.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
public static class UnrollGeometry {
  /// <summary>
  /// Kept and Split hold model edge indices, and Report holds one human-readable line per decision,
  /// with the summary placed first.
  /// </summary>
  public sealed class Result {
    public List<Group> Groups { get; } = new();
    public HashSet<int> Kept { get; } = new();
    public HashSet<int> Split { get; } = new();
    public List<string> Report { get; } = new();
  }
  /// <summary>
  /// Sheet is the flattened Brep and Faces the model face indices it contains. Move transforms the
  /// sheet together with all side geometry so that markers and labels stay registered with it.
  /// </summary>
  public sealed class Group {
    public Brep Sheet { get; set; } = null!;
    public List<int> Faces { get; } = new();
    public List<Side> Sides { get; } = new();
    public void Move(Transform x) {
      Sheet.Transform(x);
      foreach(Side side in Sides) side.Move(x);
    }
  }
  /// <summary>
  /// One flattened occurrence of a model edge on one face; SideId is that occurrence's trim index.
  /// </summary>
  public sealed class Side {
    public int EdgeId { get; init; }
    public int FaceId { get; init; }
    public int SideId { get; init; }
    public Curve Curve { get; init; } = null!;
    /// <summary>
    /// A field rather than a property because Point3d is a struct, and calling Transform on a
    /// property result would change only a copy.
    /// </summary>
    public Point3d LabelPoint;
    public Point3d[] Markers { get; init; } = Array.Empty<Point3d>();
    public List<PatternGeometry.Mark> RegistrationMarks { get; } = new();
    public string? RegistrationError { get; set; }
    public void Move(Transform x) {
      Curve.Transform(x);
      LabelPoint.Transform(x);
      // The anchor is read out, transformed and written back with `with`, because changing a
      // Point3d value taken from the list would not update the stored mark.
      for(int i=0;i<RegistrationMarks.Count;i++){var mark=RegistrationMarks[i];var anchor=mark.Anchor;anchor.Transform(x);mark.Tick.Transform(x);RegistrationMarks[i]=mark with{Anchor=anchor};}
      // Array elements are modified in place, so no write-back is needed here, unlike the list
      // above.
      for(int i=0;i<Markers.Length;i++) Markers[i].Transform(x);
    }
  }
  public static Result Generate(Brep model,IEnumerable<int> keepEdges,IEnumerable<int> splitEdges,bool automatic,double gap,double tolerance,double registrationSize=0) {
    if(model is null || !model.IsValid || model.Faces.Count==0) throw new ArgumentException("Provide a valid joined Brep with developable faces.");
    // Gap must be at least tolerance so that neighbouring groups in the row can never be mistaken
    // for touching.
    if(!double.IsFinite(tolerance) || tolerance<=0 || !double.IsFinite(gap) || gap<tolerance) throw new ArgumentException("Group spacing must be finite and at least model tolerance.");
    if(model.Faces.Count>250) throw new ArgumentException("This interactive unroller supports up to 250 faces per input. Divide larger models first.");
    if(!double.IsFinite(registrationSize) || registrationSize<0 || (registrationSize>0 && registrationSize<tolerance*4)) throw new ArgumentException("Registration size must be zero (disabled) or at least four times model tolerance.");
    var seams=new List<UnrollTopology.Seam>();
    foreach(var e in model.Edges) {
      // Distinct collapses the two uses of a closing edge on a periodic face into one face, so a
      // cylinder seam gives f.Length == 1.
      int[] f=e.AdjacentFaces().Distinct().ToArray();
      if(f.Length>2 || e.TrimIndices().Length>2) throw new ArgumentException($"Edge {e.EdgeIndex} is non-manifold. Repair the input before unrolling.");
      // Single-face edges become seams only when they close a periodic face (A == B); ordinary
      // boundary edges are ignored.
      if(f.Length==1 && PeriodicSeams.IsClosing(model,e.EdgeIndex,f[0])) seams.Add(new(e.EdgeIndex,f[0],f[0],e.GetLength()));
      if(f.Length==2) seams.Add(new(e.EdgeIndex,f[0],f[1],e.GetLength()));
    }
    var keep=keepEdges.ToHashSet();var split=splitEdges.ToHashSet();
    var candidates=UnrollTopology.Candidates(model.Faces.Count,seams,keep,split,automatic);
    var result=new Result();
    var groups=new Dictionary<int,Group>();
    // Every face is flattened before any joining, keyed by its face index to match the roots that
    // the loop below looks up.
    for(int i=0;i<model.Faces.Count;i++) groups.Add(i,FlattenFace(model,i,tolerance,registrationSize));
    var sets=new UnrollTopology.Sets(model.Faces.Count);
    foreach(var seam in candidates) {
      int rootA=sets.Find(seam.A),rootB=sets.Find(seam.B);
      // Equal roots mean the faces are already connected; joining would close a loop, so the seam
      // stays split. Closing seams (A == B) always end up here.
      if(rootA==rootB) {
        result.Report.Add($"E{seam.Id}: split to open a connection loop.");
        continue;
      }
      string reason;
      if(TryConnect(groups[rootA],groups[rootB],seam.Id,tolerance,out reason)) {
        sets.Join(rootA,rootB);
        // After Join the root may be either side, e.g. rootA=3, rootB=5 may give root 5; the
        // merged group, which is a's object, is then stored under 5.
        int root=sets.Find(rootA);
        var joined=groups[rootA];groups.Remove(rootA);groups.Remove(rootB);groups.Add(root,joined);
        result.Kept.Add(seam.Id);
      } else if(keep.Contains(seam.Id)) throw new ArgumentException($"Cannot keep E{seam.Id}: {reason} Remove it from Keep or change the surrounding seams.");
      else result.Report.Add($"E{seam.Id}: split — {reason}");
    }
    // Every seam not joined is split, including seams that did not reach the candidate list.
    foreach(var seam in seams) if(!result.Kept.Contains(seam.Id)) {
      result.Split.Add(seam.Id);
      if(seam.A==seam.B) result.Report.Add($"E{seam.Id}: closing seam opened automatically; both sides remain on F{seam.A}.");
      else if(split.Contains(seam.Id)) result.Report.Add($"E{seam.Id}: split by user.");
      else if(!automatic && !keep.Contains(seam.Id)) result.Report.Add($"E{seam.Id}: split (automatic connections disabled).");
    }
    // The row starts one gap past the model's maximum X. E.g. max X 10 and gap 2 put the first
    // group's left edge at x=12; with a width of 5 the next group starts at 19. Each group's
    // minimum Y and Z are moved to 0.
    double x=model.GetBoundingBox(true).Max.X+gap;
    // Ordering by the lowest face index gives a layout order that does not depend on dictionary
    // order.
    foreach(var group in groups.Values.OrderBy(g=>g.Faces.Min())){var b=group.Sheet.GetBoundingBox(true);group.Move(Transform.Translation(x-b.Min.X,-b.Min.Y,-b.Min.Z));x+=b.Max.X-b.Min.X+gap;result.Groups.Add(group);}
    result.Report.Insert(0,$"{model.Faces.Count} panels, {result.Groups.Count} connected groups, {result.Kept.Count} kept seams, {result.Split.Count} split seams. Layout is a row, not sheet nesting.");
    return result;
  }
  private static Group FlattenFace(Brep model,int faceId,double tolerance,double registrationSize) {
    using(var panel=model.Faces[faceId].DuplicateFace(false)) {
      // Distinct is needed because a closing edge appears twice in its face's loop.
      int[] edges=model.Faces[faceId].AdjacentEdges().Distinct().OrderBy(i=>i).ToArray();
      int[] closing=edges.Where(id=>PeriodicSeams.IsClosing(model,id,faceId)).ToArray();
      // Planar faces without closing seams skip the Unroller: the edges are copied directly and
      // the whole group is mapped from the face plane to world XY.
      if(closing.Length==0 && panel.Faces[0].TryGetPlane(out var nativePlane,tolerance)) {
        var group=new Group{Sheet=panel.DuplicateBrep()};
        group.Faces.Add(faceId);
        foreach(int id in edges){
          Curve curve=model.Edges[id].DuplicateCurve();
          Point3d[] markers=PeriodicSeams.Fractions.Select(f=>AtLength(curve,f)).ToArray();
          // SideId is the first trim of this edge that lies on this face.
          var side=new Side{EdgeId=id,FaceId=faceId,SideId=model.Edges[id].TrimIndices().First(t=>model.Trims[t].Face.FaceIndex==faceId),Curve=curve,Markers=markers,LabelPoint=LabelLocation(group.Sheet,curve,nativePlane,tolerance)};
          // A registration failure is stored on the side, so the panel is still produced.
          if(registrationSize>0) try{side.RegistrationMarks.AddRange(PatternGeometry.Registration(group.Sheet,curve,markers,registrationSize,tolerance));}catch(ArgumentException e){side.RegistrationError=e.Message;}
          group.Sides.Add(side);
        }
        group.Move(Transform.PlaneToPlane(nativePlane,Plane.WorldXY));
        return group;
      }
      // Closing edges are left out of the following geometry and are handled through the probes
      // below.
      edges=edges.Except(closing).ToArray();
      var unroller=new Unroller(panel){ExplodeOutput=false,AbsoluteTolerance=tolerance,RelativeTolerance=.001};
      var curves=edges.Select(id=>model.Edges[id].DuplicateCurve()).ToArray();
      var dots=new List<TextDot>();
      // Dots are added curve by curve, one per fraction, so the dot for curve i at fraction j is
      // read back at index i*3+j.
      foreach(var curve in curves) foreach(double f in PeriodicSeams.Fractions) dots.Add(new TextDot("mapping",AtLength(curve,f)));
      var probes=PeriodicSeams.AddProbes(model,faceId,closing,dots,tolerance);
      unroller.AddFollowingGeometry(curves);unroller.AddFollowingGeometry(dots);
      var panels=unroller.PerformUnroll(out var output,out _,out var outDots);
      // Exactly one valid single-face panel is required; anything else means the face did not
      // unroll cleanly.
      if(panels is null || panels.Length!=1 || !panels[0].IsValid || panels[0].Faces.Count!=1) throw new ArgumentException($"F{faceId} could not be unrolled to one valid panel. Check developability and trims.");
      var flat=panels[0];
      if(!flat.Faces[0].TryGetPlane(out var plane,tolerance)) throw new ArgumentException($"Unrolled F{faceId} is not planar within document tolerance.");
      using var before=AreaMassProperties.Compute(panel);using var after=AreaMassProperties.Compute(flat);
      // Allowed area change is max(tol², 0.1% of area). E.g. area 10000 with tol 0.01 allows a
      // change of 10.
      if(before is null || after is null || before.Area<=tolerance*tolerance || Math.Abs(before.Area-after.Area)>Math.Max(tolerance*tolerance,before.Area*1e-3)) throw new ArgumentException($"F{faceId} changed area by more than 0.1% when unrolled. Check developability.");
      // Output pieces are grouped by the index of their source curve; an edge split into several
      // pieces is rejected below.
      var piecesByEdge=output.GroupBy(c=>unroller.FollowingGeometryIndex(c)).ToDictionary(g=>g.Key,g=>g.ToArray());
      var dotsByIndex=outDots.GroupBy(d=>unroller.FollowingGeometryIndex(d)).ToDictionary(g=>g.Key,g=>g.ToArray());
      var unrolledGroup=new Group{Sheet=flat};unrolledGroup.Faces.Add(faceId);
      for(int i=0;i<edges.Length;i++) {
        if(!piecesByEdge.TryGetValue(i,out var pieces) || pieces.Length!=1) throw new ArgumentException($"Cannot map E{edges[i]} on F{faceId} uniquely through the unroll. Split or repair this face first.");
        // For each of the three fractions this collects every output dot with that index, which
        // may be none or several.
        var stations=Enumerable.Range(0,3).Select(j=>dotsByIndex.TryGetValue(i*3+j,out var d)?d.Select(x=>x.Point).ToArray():Array.Empty<Point3d>()).ToArray();
        var points=ResolveReferencePoints(pieces[0],stations,tolerance,$"E{edges[i]} / F{faceId}");
        // Allowed length change is max(tol, 0.1% of the original length).
        if(Math.Abs(pieces[0].GetLength()-curves[i].GetLength())>Math.Max(tolerance,curves[i].GetLength()*1e-3)) throw new ArgumentException($"E{edges[i]} on F{faceId} changed length by more than tolerance during unroll.");
        var side=new Side{EdgeId=edges[i],FaceId=faceId,SideId=model.Edges[edges[i]].TrimIndices().First(t=>model.Trims[t].Face.FaceIndex==faceId),Curve=pieces[0],Markers=points,LabelPoint=LabelLocation(flat,pieces[0],plane,tolerance)};
        if(registrationSize>0) try{side.RegistrationMarks.AddRange(PatternGeometry.Registration(flat,side.Curve,points,registrationSize,tolerance));}catch(ArgumentException e){side.RegistrationError=e.Message;}
        unrolledGroup.Sides.Add(side);
      }
      foreach(var probe in probes) {
        // Each probe is mapped into a curve on the flat sheet, using the mapped dots and the
        // already flattened side curves.
        Curve curve=PeriodicSeams.Map(probe,flat,dotsByIndex,model.Edges[probe.EdgeId].GetLength(),unrolledGroup.Sides.Select(s=>s.Curve),tolerance);
        var markers=PeriodicSeams.Fractions.Select(f=>AtLength(curve,f)).ToArray();
        var side=new Side{EdgeId=probe.EdgeId,FaceId=faceId,SideId=probe.TrimId,Curve=curve,Markers=markers,LabelPoint=LabelLocation(flat,curve,plane,tolerance)};
        if(registrationSize>0) try{side.RegistrationMarks.AddRange(PatternGeometry.Registration(flat,curve,markers,registrationSize,tolerance));}catch(ArgumentException e){side.RegistrationError=e.Message;}
        unrolledGroup.Sides.Add(side);
      }
      // The flat panel lies in its own plane; this maps it onto world XY like the planar path
      // does.
      unrolledGroup.Move(Transform.PlaneToPlane(plane,Plane.WorldXY));
      return unrolledGroup;
    }
  }
  /// <summary>
  /// Keeps the dots of each station that lie within tolerance of the edge, merging duplicates
  /// closer than tolerance. Exactly one per station is returned as is. Otherwise, for an open edge
  /// with at least two non-empty stations, the forward and reversed arc-length positions are
  /// tested, and the orientation is used only if exactly one agrees with every non-empty station.
  /// </summary>
  public static Point3d[] ResolveReferencePoints(Curve edge,Point3d[][] stations,double tolerance,string context) {
    if(stations.Length!=3) throw new ArgumentException("Three reference stations are required.");
    var candidates=stations.Select(points=>{
      var result=new List<Point3d>();
      foreach(var p in points) if(p.IsValid && edge.ClosestPoint(p,out double t) && edge.PointAt(t).DistanceTo(p)<=tolerance && !result.Any(q=>q.DistanceTo(p)<=tolerance)) result.Add(p);
      return result;
    }).ToArray();
    if(candidates.All(p=>p.Count==1)) return candidates.Select(p=>p[0]).ToArray();
    if(!edge.IsClosed && candidates.Count(p=>p.Count>0)>=2) {
      var choices=new List<Point3d[]>();
      foreach(bool reverse in new[]{false,true}) {
        // Reversed stations use 1-f, since the unrolled curve may run opposite to the model edge.
        var expected=PeriodicSeams.Fractions.Select(f=>AtLength(edge,reverse?1-f:f)).ToArray();
        if(Enumerable.Range(0,3).All(j=>candidates[j].Count==0 || candidates[j].Any(p=>p.DistanceTo(expected[j])<=tolerance))) choices.Add(expected);
      }
      // If both orientations fit, or neither does, correspondence is ambiguous and the method
      // throws.
      if(choices.Count==1) return choices[0];
    }
    throw new ArgumentException($"Cannot resolve reference points on {context}: on-edge station counts {string.Join(",",candidates.Select(p=>p.Count))}. Supply this Brep for diagnosis; correspondence is still ambiguous.");
  }
  /// <summary>
  /// Builds a frame from b's first and last markers and maps it onto a's. The first attempt keeps b
  /// face-up; the second reverses the frame's y axis and so turns b face-down. The join is accepted
  /// only if the markers and curve coincide, the sheets do not overlap, and Rhino joins exactly the
  /// one hinge.
  /// </summary>
  private static bool TryConnect(Group a,Group b,int edgeId,double tolerance,out string reason) {
    var sa=a.Sides.Single(s=>s.EdgeId==edgeId);
    var sb=b.Sides.Single(s=>s.EdgeId==edgeId);
    reason="flattened seam shapes do not match without distortion";
    // Coincident end markers give no direction for the frame.
    if(sa.Markers[0].DistanceTo(sa.Markers[2])<=tolerance || sb.Markers[0].DistanceTo(sb.Markers[2])<=tolerance) return false;
    var from=Frame(sb.Markers[0],sb.Markers[2],false);
    foreach(bool flip in new[]{false,true}) {
      var xform=Transform.PlaneToPlane(from,Frame(sa.Markers[0],sa.Markers[2],flip));
      using var moved=sb.Curve.DuplicateCurve();
      moved.Transform(xform);
      bool aligned=true;
      // All three markers must land within tolerance; matching the ends alone would let a mirrored
      // curve shape pass.
      for(int i=0;i<3;i++){var p=sb.Markers[i];p.Transform(xform);aligned &= p.DistanceTo(sa.Markers[i])<=tolerance;}
      if(!aligned || !SameCurve(sa.Curve,moved,tolerance)) continue;
      using var patch=b.Sheet.DuplicateBrep();
      patch.Transform(xform);
      // ClearOf overwrites reason with the overlap cause.
      if(!ClearOf(a.Sheet,patch,tolerance,out reason)) continue;
      int edgeA=NakedEdge(a.Sheet,sa.Curve,tolerance),edgeB=NakedEdge(patch,moved,tolerance);
      if(edgeA<0 || edgeB<0) {reason="seam could not be matched to a unique naked edge";continue;}
      var joined=Brep.CreateFromJoinedEdges(a.Sheet,edgeA,patch,edgeB,tolerance);
      // The join must add exactly one interior edge, the hinge, to the interior edges the two
      // sheets already had.
      int expected=a.Sheet.Edges.Count(e=>e.Valence==EdgeAdjacency.Interior)+patch.Edges.Count(e=>e.Valence==EdgeAdjacency.Interior)+1;
      if(joined is null || !joined.IsValid || joined.Faces.Count!=a.Sheet.Faces.Count+b.Sheet.Faces.Count || joined.Edges.Count(e=>e.Valence==EdgeAdjacency.Interior)!=expected){joined?.Dispose();reason="Rhino could not join the selected hinge";continue;}
      // b is moved only after success, so its sides line up with the joined sheet that replaces
      // a.Sheet.
      b.Move(xform);
      a.Sheet.Dispose();a.Sheet=joined;a.Faces.AddRange(b.Faces);a.Sides.AddRange(b.Sides);
      b.Sheet.Dispose();
      return true;
    }
    return false;
  }
  /// <summary>
  /// Starts at the arc-length midpoint and offsets it across the edge within the panel plane. The
  /// offset is clamp(8% of edge length, capped at 3% of the panel diagonal), with 4·tol as the
  /// minimum. It tries +d, -d, +d/4 and -d/4, returns the first point inside the face, and falls
  /// back to the midpoint.
  /// </summary>
  private static Point3d LabelLocation(Brep panel,Curve edge,Plane plane,double tolerance) {
    var mid=AtLength(edge,.5);edge.ClosestPoint(mid,out double t);
    var normal=Vector3d.CrossProduct(plane.Normal,edge.TangentAt(t));
    if(!normal.Unitize()) return mid;
    double distance=Math.Max(tolerance*4,Math.Min(edge.GetLength()*.08,panel.GetBoundingBox(true).Diagonal.Length*.03));
    foreach(double sign in new[]{1,-1,.25,-.25}){
      Point3d p=mid+normal*(distance*sign);
      if(panel.Faces[0].ClosestPoint(p,out double u,out double v) && panel.Faces[0].IsPointOnFace(u,v)==PointFaceRelation.Interior) return p;
    }
    return mid;
  }
  private static Plane Frame(Point3d a,Point3d b,bool flip) {
    // Both points are assumed to lie in world XY; y is x turned a quarter-turn about Z.
    var x=b-a;x.Unitize();var y=Vector3d.CrossProduct(Vector3d.ZAxis,x);
    return new Plane(a,x,flip?-y:y);
  }
  private static int NakedEdge(Brep sheet,Curve curve,double tolerance) {
    var hits=sheet.Edges.Where(e=>e.Valence==EdgeAdjacency.Naked && SameCurve(e,curve,tolerance)).ToArray();
    // Returns -1 when no naked edge matches or when more than one does.
    return hits.Length==1?hits[0].EdgeIndex:-1;
  }
  internal static bool SameCurve(Curve a,Curve b,double tolerance) {
    if(Math.Abs(a.GetLength()-b.GetLength())>tolerance) return false;
    // The cheap length test runs first; the curve distance is then computed at a tenth of
    // tolerance, and its maximum must stay within tolerance.
    return Curve.GetDistancesBetweenCurves(a,b,tolerance*.1,out double maxDistance,out _,out _,out _,out _,out _) && maxDistance<=tolerance;
  }
  private static bool ClearOf(Brep a,Brep b,double tolerance,out string reason) {
    reason="joining these groups would overlap panels";
    foreach(var fa in a.Faces) foreach(var fb in b.Faces) {
      var ba=fa.GetBoundingBox(true);var bb=fb.GetBoundingBox(true);
      // Face pairs whose bounding boxes overlap by no more than tolerance in X or in Y are
      // skipped, so panels that only touch along the hinge are not intersected.
      if(Math.Min(ba.Max.X,bb.Max.X)-Math.Max(ba.Min.X,bb.Min.X)<=tolerance || Math.Min(ba.Max.Y,bb.Max.Y)-Math.Max(ba.Min.Y,bb.Min.Y)<=tolerance) continue;
      using var pa=fa.DuplicateFace(false);using var pb=fb.DuplicateFace(false);
      var overlap=Brep.CreatePlanarIntersection(pa,pb,Plane.WorldXY,tolerance);
      if(overlap is null) {reason="Rhino could not verify panel clearance";return false;}
      double area=0;
      foreach(var o in overlap) using(o){using var props=AreaMassProperties.Compute(o);if(props is null){reason="Rhino could not measure panel overlap";return false;}area+=props.Area;}
      // Overlap counts only above tol², so slivers left along the shared edge do not block the
      // join.
      if(area>tolerance*tolerance) return false;
    }
    return true;
  }
  public static Point3d AtLength(Curve curve,double fraction) {
    // fraction runs over arc length, e.g. 0.5 gives the point halfway along the curve.
    if(!curve.NormalizedLengthParameter(fraction,out double t)) throw new ArgumentException("Could not evaluate a seam by arc length.");
    return curve.PointAt(t);
  }
}
