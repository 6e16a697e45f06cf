/*
 * Grasshopper component that turns each Pattern branch's single planar face into seam-allowance
 * cut outlines, stitch lines, relief notches and match ticks. For each path,
 * PatternGeometry.Allowance builds the offset geometry, and ReliefGeometry.Apply then works on
 * that same result object before its collections are copied into output trees under the same path.
 * Relief and match point trees must use paths that exist in Pattern. A failure in one branch is
 * reported and logged to that branch without stopping the other branches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using TabbyCat.Helpers;
namespace TabbyCat{public class SeamAllowanceComponent:AnnotationPreviewComponent{public SeamAllowanceComponent():base("Seam Allowance","Allowance","Add a uniform allowance to a planar soft-material pattern. Preserve stitch lines, subtract triangular relief notches, and create separate pinning alignment ticks.","TabbyCat","Patterns",true){}
public override System.Guid ComponentGuid=>new Guid("6D651764-2089-4DCF-91F4-860FB4B7D19F");
/// <summary>
/// Index 5 is the Match ticks output, so the base class handles it as the annotation output.
/// </summary>
protected override int[] AnnotationOutputs=>new[]{5};
/// <summary>
/// Renaming runs after base.Read so it acts on the parameters restored from the file; the count
/// checks skip it when there are fewer parameters than the indices used.
/// </summary>
public override bool Read(GH_IO.Serialization.GH_IReader reader){bool ok=base.Read(reader);
if(Params.Input.Count>9){
ComponentNames.Rename(Params.Input[3],"Nip depth","Relief depth","Depth","Depth");
ComponentNames.Rename(Params.Input[6],"Nip width","Relief width","NipW","Width");
ComponentNames.Rename(Params.Input[8],"Alignment points","Match points","Align","MatchPt");
ComponentNames.Rename(Params.Input[9],"Alignment tick length","Match tick length","Tick","Tick");}
if(Params.Output.Count>5)ComponentNames.Rename(Params.Output[5],"Alignment ticks","Match ticks","Ticks","Match");
return ok;}
protected override Bitmap Icon=>TabbyCatIcon.Bitmap;
protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
{p.AddBrepParameter("Pattern","P","One planar face per branch; original boundaries are stitch lines. Holes supported. Fully explode Unroll Plus for separate sewn pieces.",GH_ParamAccess.tree);
p.AddNumberParameter("Allowance","A","Uniform seam allowance width in document units.",GH_ParamAccess.item,10);
p.AddPointParameter("Relief points","N","Optional manual relief locations ON stitch boundaries. Pinning registration anchors belong in the separate Match points input.",GH_ParamAccess.tree);p[2].Optional=true;
p.AddNumberParameter("Relief depth","Depth","Depth of triangular relief into the allowance. Zero disables relief. With Relief width zero, produces legacy slit cuts.",GH_ParamAccess.item,2);
p.AddNumberParameter("Stitch clearance","Bridge","Minimum distance between nip and every stitch boundary. Depth plus clearance must fit the allowance.",GH_ParamAccess.item,1);
p.AddBooleanParameter("Round corners","Round","Round offset corners; false uses sharp joins, which can create long points at acute corners.",GH_ParamAccess.item,true);
p.AddNumberParameter("Relief width","Width","Triangular relief mouth width at the nominal cut-edge tangent. Zero selects legacy separate slit mode for manual Relief points.",GH_ParamAccess.item,4);
p.AddNumberParameter("Relief spacing","Space","Automatic relief spacing on convex curved stitch spans. Zero disables automatic placement. Straight spans are excluded.",GH_ParamAccess.item,10);
p.AddPointParameter("Match points","MatchPt","Unroll Match points for corresponding pinning ticks, kept separate from relief placement. Preserve pattern paths.",GH_ParamAccess.tree);p[8].Optional=true;
p.AddNumberParameter("Match tick length","Tick","Marking line length from stitch edge into allowance. Zero disables ticks. Preview can be toggled from the context menu.",GH_ParamAccess.item,2);}
protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
{p.AddCurveParameter("Cut outlines","Cut","Final closed boundaries including triangular relief notches. In legacy zero-width mode also process Separate slits.",GH_ParamAccess.tree);
p.AddCurveParameter("Stitch lines","Stitch","Original pattern boundaries, unchanged, for marking or sewing reference.",GH_ParamAccess.tree);
p.AddCurveParameter("Separate slits","Slits","Legacy slit cuts ONLY when Relief width is zero. Empty for triangular relief because those cuts are already integrated into Cut outlines.",GH_ParamAccess.tree);
p.AddTextParameter("Report","Log","Relief counts and skipped relief/tick locations.",GH_ParamAccess.tree);
p.AddCurveParameter("Removed relief regions","Relief","Closed removed-material regions for inspection ONLY. Already included in Cut outlines; do not export as extra toolpaths.",GH_ParamAccess.tree);
p.AddCurveParameter("Match ticks","Match","Optional pinning marks in the allowance. Route to Engraving/printing, not cutting. Preview follows the annotation toggle.",GH_ParamAccess.tree);
// Removed relief regions start hidden in preview because they are already part of Cut outlines.
if(p[4] is IGH_PreviewObject preview)preview.Hidden=true;}
protected override void SolveInstance(IGH_DataAccess da)
{if(!da.GetDataTree(0,out GH_Structure<GH_Brep> faces))return;
da.GetDataTree(2,out GH_Structure<GH_Point> nips);da.GetDataTree(8,out GH_Structure<GH_Point> alignment);
// These defaults match the registered defaults and stay in place when GetData finds no value.
double reliefWidth=4,spacing=10,tickLength=2;
da.GetData(6,ref reliefWidth);da.GetData(7,ref spacing);da.GetData(9,ref tickLength);
double allowance=10,nipDepth=2,clearance=1;bool round=true;da.GetData(1,ref allowance);da.GetData(3,ref nipDepth);da.GetData(4,ref clearance);da.GetData(5,ref round);
GH_Structure<GH_Curve> cut=new(),stitch=new(),nipTree=new();GH_Structure<GH_String> reportTree=new();
GH_Structure<GH_Curve> relief=new(),ticks=new();
// A relief or match path missing from Pattern aborts the whole solve before any output is set,
// while Pattern paths that have no points are accepted.
if(alignment!=null)foreach(var pathAlign in alignment.Paths)if(!faces.PathExists(pathAlign)){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Alignment point paths must match Pattern paths.");return;}
if(nips!=null)foreach(var pathNip in nips.Paths)if(!faces.PathExists(pathNip)){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Nip point paths must match Pattern paths. Preserve Unroll branches.");return;}
foreach(var path in faces.Paths)
{
// Every Pattern path gets a branch in each output, even an empty one, so output trees line up with
// the input even when that branch fails.
relief.EnsurePath(path);
ticks.EnsurePath(path);
cut.EnsurePath(path);stitch.EnsurePath(path);nipTree.EnsurePath(path);reportTree.EnsurePath(path);
// The geometry steps run before any curve is appended, so if they throw, this branch's curve
// outputs stay empty and only the Report gets the message.
try{
var branch=faces.get_Branch(path);
// Only a branch holding exactly one non-null brep passes; two faces or an empty branch are
// rejected.
if(branch.Count!=1||!(branch[0] is GH_Brep face)||face.Value==null)throw new ArgumentException("Each Pattern branch must contain exactly one planar face. Graft independent patterns or fully explode the unroll.");
List<Point3d> nip=new();
if(nips!=null&&nips.PathExists(path))foreach(var pt in nips.get_Branch(path)){if(pt==null||!pt.IsValid)throw new ArgumentException("Invalid nip point.");nip.Add(pt.Value);}
// Without an active Rhino document the tolerance falls back to 0.001.
double tolerance=RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance??.001;
List<Point3d> alignPoints=new();
if(alignment!=null&&alignment.PathExists(path))foreach(var pt in alignment.get_Branch(path)){if(pt==null||!pt.IsValid)throw new ArgumentException("Invalid alignment point.");alignPoints.Add(pt.Value);}
// With tolerance 0.001, a width of 0.0005 is rejected, 0 selects slit mode, and 0.002 selects
// triangular relief. The check sits inside the loop, so every branch reports the error separately.
if(!double.IsFinite(reliefWidth)||reliefWidth<0||(reliefWidth>0&&reliefWidth<=tolerance))throw new ArgumentException("Relief width must be zero (legacy slit) or greater than tolerance.");
// Manual relief points go to Allowance only in slit mode (width 0). Apply always receives them and
// adds its results to the same geometry object.
var geometry=PatternGeometry.Allowance(face.Value,allowance,reliefWidth==0?nip:Array.Empty<Point3d>(),nipDepth,clearance,round,tolerance);
ReliefGeometry.Apply(face.Value,geometry,nip,nipDepth,clearance,reliefWidth,spacing,alignPoints,tickLength,tolerance);
foreach(Curve curve in geometry.ReliefRegions)relief.Append(new GH_Curve(curve),path);
foreach(Curve tick in geometry.AlignmentTicks)ticks.Append(new GH_Curve(tick),path);
foreach(Curve curve in geometry.Cut)cut.Append(new GH_Curve(curve),path);
foreach(Curve curve in geometry.Stitch)stitch.Append(new GH_Curve(curve),path);
foreach(Curve curve in geometry.Nips)nipTree.Append(new GH_Curve(curve),path);
// Entries starting with "Relief summary:" become Remarks and all other entries become Warnings,
// each prefixed with the branch path.
foreach(string entry in geometry.Report){reportTree.Append(new GH_String(entry),path);AddRuntimeMessage(entry.StartsWith("Relief summary:",StringComparison.Ordinal)?GH_RuntimeMessageLevel.Remark:GH_RuntimeMessageLevel.Warning,$"{path}: {entry}");}
}catch(Exception ex){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,$"{path}: {ex.Message}");reportTree.Append(new GH_String(ex.Message),path);}
}
// Indices follow registration order: 0 Cut, 1 Stitch, 2 Slits, 3 Report, 4 Relief, 5 Match ticks.
da.SetDataTree(4,relief);da.SetDataTree(5,ticks);da.SetDataTree(0,cut);da.SetDataTree(1,stitch);da.SetDataTree(2,nipTree);da.SetDataTree(3,reportTree);}}}
