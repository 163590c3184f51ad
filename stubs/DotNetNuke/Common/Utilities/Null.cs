// Stand-in for the host platform's "no value" markers (DotNetNuke).
using System;

namespace DotNetNuke.Common.Utilities
{
    public static class Null
    {
        public const int NullInteger = -1;

        public static readonly DateTime NullDate = DateTime.MinValue;
    }
}
