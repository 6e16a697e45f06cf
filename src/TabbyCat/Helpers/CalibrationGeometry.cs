/*
 * Builds a square calibration target as a list of curves: a length-by-length outline in the world
 * XY plane, tick marks every tenth of the length along the X and Y edges, and the size and units
 * label exploded into curves below the square. Inputs are validated first, and an
 * ArgumentException is thrown if the label cannot be turned into curves. Every returned curve is
 * tagged with user strings for an engrave operation, a calibration layer, and the length and
 * units.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Display;
using Rhino.Geometry;


namespace TabbyCat.Helpers;

public static class CalibrationGeometry
{
    public static List<Curve> Create(double length, double textHeight, string units, double tolerance)
    {
        // Example: with tolerance 0.01 the length must exceed 1.0, and for length 100 the text
        // height must lie in (0.01, 25].
        if (!double.IsFinite(length) || !double.IsFinite(textHeight) || length <= tolerance * 100.0 ||
            textHeight <= tolerance || textHeight > length / 4.0)
        {
            throw new ArgumentException(
                "Calibration length must exceed 100 times tolerance; text height must exceed tolerance and be at most one quarter of its length.");
        }

        var curves = new List<Curve> { new Rectangle3d(Plane.WorldXY, length, length).ToNurbsCurve() };
        // i runs 1 to 9, giving nine ticks per axis; 0 and the full length are left out because
        // the rectangle's corners are already there. The middle tick is twice as long: for length
        // 100, ticks at 10, 20, … are 3 long and the one at 50 is 6.
        for (var i = 1; i < 10; i++)
        {
            var location = length * i / 10.0;
            var tickLength = length * (i == 5 ? 0.06 : 0.03);
            curves.Add(new LineCurve(new Point3d(location, 0.0, 0.0), new Point3d(location, tickLength, 0.0)));
            curves.Add(new LineCurve(new Point3d(0.0, location, 0.0), new Point3d(tickLength, location, 0.0)));
        }

        // The "R" round-trip format with the invariant culture keeps the label and the stored
        // length free of locale decimal separators.
        var label = length.ToString("R", CultureInfo.InvariantCulture) + " x " +
                    length.ToString("R", CultureInfo.InvariantCulture) + " " + units;
        // The text plane sits three text heights below the square's bottom edge at y = 0.
        using var text = new TextEntity
        {
            Plane = new Plane(new Point3d(0.0, -3.0 * textHeight, 0.0), Vector3d.ZAxis),
            PlainText = label,
            TextHeight = textHeight
        };
        // Exploding turns the text into curves, so they join the list and receive the same tags as
        // the outline and ticks.
        var dimension = text.Explode();
        if (dimension == null || dimension.Length == 0)
        {
            throw new ArgumentException("Could not generate the calibration dimension label.");
        }

        curves.AddRange(dimension);
        foreach (var curve in curves)
        {
            curve.SetUserString("TabbyCat.Operation", "Engrave");
            curve.SetUserString("TabbyCat.Layer", "TabbyCat_Calibration");
            curve.SetUserString("TabbyCat.CalibrationLength",
                length.ToString("R", CultureInfo.InvariantCulture));
            curve.SetUserString("TabbyCat.CalibrationUnits", units);
        }

        return curves;
    }
}
