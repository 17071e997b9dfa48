// Stands in for Cybevel.Version of the Cybevel instrument library: a firmware version that compares.
using System.Collections.Generic;

namespace Cybevel
{
    public sealed record Version(int Major, int Minor, int Patch) : System.IComparable<Version>
    {
        public int CompareTo(Version other) => other is null ? 1 : (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

        // A missing version (null) is lower than any version.
        public static bool operator >=(Version left, Version right) => Comparer<Version>.Default.Compare(left, right) >= 0;

        public static bool operator <=(Version left, Version right) => Comparer<Version>.Default.Compare(left, right) <= 0;

        public override string ToString() => $"{Major}.{Minor}.{Patch}";
    }
}
