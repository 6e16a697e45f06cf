// net48 has no double.IsFinite; this static extension member supplies it under the same name.
internal static class DoubleCompat
{
    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }
}
