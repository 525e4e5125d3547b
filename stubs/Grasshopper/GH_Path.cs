// Stand-in for Grasshopper's GH_Path (Grasshopper is not served by any registry here).
using System;
using System.Linq;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        public GH_Path(params int[] indices)
        {
            Indices = (indices ?? new int[0]).ToArray();
        }

        public GH_Path(GH_Path other) : this(other.Indices) { }

        public int[] Indices { get; }

        public int Length => Indices.Length;

        public GH_Path AppendElement(int index) => new GH_Path(Indices.Concat(new[] { index }).ToArray());

        public GH_Path CullElement() => new GH_Path(Indices.Take(Math.Max(0, Indices.Length - 1)).ToArray());

        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
            {
                int c = Indices[i].CompareTo(other.Indices[i]);
                if (c != 0) return c;
            }
            return Length.CompareTo(other.Length);
        }

        public bool Equals(GH_Path other) => other is object && Indices.SequenceEqual(other.Indices);

        public override bool Equals(object obj) => Equals(obj as GH_Path);

        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);

        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);

        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }
}
