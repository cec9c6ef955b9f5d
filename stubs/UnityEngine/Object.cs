// Unity stand-in: not the Unity engine, only the members that this repository calls.
namespace UnityEngine
{
    /// <summary>
    /// Base of engine objects; a destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;

            obj._destroyed = true;
            (obj as GameObject)?.DestroyComponents();
        }

        public static bool operator ==(Object x, Object y)
        {
            var xIsNull = ReferenceEquals(x, null) || x._destroyed;
            var yIsNull = ReferenceEquals(y, null) || y._destroyed;
            return xIsNull || yIsNull ? xIsNull && yIsNull : ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
