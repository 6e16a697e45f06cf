// Stand-in for RhinoCommon (McNeel): CommonObject and GeometryBase, the base of every geometry class. See README.
namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        public void Dispose() { }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        private Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public bool SetUserString(string key, string value)
        {
            if (value == null) userStrings.Remove(key); else userStrings[key] = value;
            return true;
        }

        public string? GetUserString(string key) => userStrings.TryGetValue(key, out var v) ? v : null;

        /// <summary>Moves the geometry; the base class only knows its point set.</summary>
        public abstract bool Transform(Transform xform);

        public abstract BoundingBox GetBoundingBox(bool accurate);

        /// <summary>Copies the user strings of another object onto this one (duplicates keep them).</summary>
        internal T CopyUserStrings<T>(GeometryBase from) where T : GeometryBase
        {
            userStrings = new Dictionary<string, string>(from.userStrings);
            return (T)this;
        }
    }
}
