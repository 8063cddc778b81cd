using System;
using System.Collections.Generic;

namespace Teldera.Utility
{
    /// <summary>
    /// Orders strings without regard to case, so "a@x" and "B@x" sort as "a@x", "B@x".
    /// </summary>
    public class CaseInsensitiveStringComparer : IComparer<string>
    {
        public static readonly CaseInsensitiveStringComparer Instance = new CaseInsensitiveStringComparer();

        public int Compare(string x, string y)
        {
            return String.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
