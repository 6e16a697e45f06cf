/*
 * Base class for Grasshopper components that collect TextDot annotations during each solution and
 * draw them as viewport dots, governed by one show flag. BeforeSolveInstance disposes and clears
 * the previous solution's dots, and subclasses then fill PreviewAnnotations again.
 * DrawViewportWires draws the dots only while the flag is on and the component is neither hidden
 * nor locked. The same flag hides or shows the output parameters listed by AnnotationOutputs. It
 * can be toggled from the context menu, is saved with the document, and falls back to the
 * constructor default when a file lacks it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace TabbyCat
{
    /// <summary>Common lifecycle for TabbyCat components that author device-space preview geometry.</summary>
    public abstract class AnnotationPreviewComponent : GH_Component
    {
        /// <summary>
        /// Kept apart from show so Read can fall back to the constructor's choice when a saved file
        /// has no flag.
        /// </summary>
        private readonly bool defaultShow;
        private bool show;

        protected AnnotationPreviewComponent(string name, string nickname, string description,
            string category, string subcategory, bool showByDefault = true)
            : base(name, nickname, description, category, subcategory)
        {
            defaultShow = showByDefault;
            show = showByDefault;
        }

        /// <summary>Output parameter indexes whose generated geometry should disappear together with the preview.</summary>
        protected virtual int[] AnnotationOutputs => Array.Empty<int>();

        /// <summary>Screen-space text authored by the current solution.</summary>
        protected List<TextDot> PreviewAnnotations { get; } = new List<TextDot>();

        /// <summary>Whether viewport preview annotations are displayed.</summary>
        public bool ShowEdgeAnnotations
        {
            get => show;
            set
            {
                // The preview is expired rather than the solution, so toggling redraws the
                // existing dots and outputs without recomputing anything.
                show = value;
                ApplyAnnotationVisibility();
                ExpirePreview(true);
                RhinoDoc.ActiveDoc?.Views.Redraw();
            }
        }

        private void ApplyAnnotationVisibility()
        {
            // An index at or past the output count is skipped, as is an output that is not a
            // preview object.
            foreach (int index in AnnotationOutputs)
                if (index < Params.Output.Count
                    && Params.Output[index] is IGH_PreviewObject preview)
                    preview.Hidden = !show;
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // The undo event is recorded before the flag flips, so undo restores the earlier
            // state.
            Menu_AppendItem(menu, "Show edge annotations",
                (_, _) => { RecordUndoEvent("Show edge annotations"); ShowEdgeAnnotations = !ShowEdgeAnnotations; },
                true, ShowEdgeAnnotations);
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The dots are disposed before the list is cleared, because nothing else holds them
            // once the list drops them.
            foreach (TextDot annotation in PreviewAnnotations) annotation.Dispose();
            PreviewAnnotations.Clear();
            // Reapplied before every solve so output visibility follows the current flag.
            ApplyAnnotationVisibility();
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // The base call still draws output geometry; only the annotation dots depend on the
            // flag.
            if (!show || Hidden || Locked) return;
            foreach (TextDot annotation in PreviewAnnotations) args.Display.DrawDot(annotation.Point, annotation.Text);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("ShowEdgeAnnotations", show);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            bool result = base.Read(reader);
            // A file without the key takes the constructor default rather than false.
            show = reader.ItemExists("ShowEdgeAnnotations")
                ? reader.GetBoolean("ShowEdgeAnnotations") : defaultShow;
            ApplyAnnotationVisibility();
            return result;
        }
    }
}
