using System;
using System.Globalization;

namespace XSimMem
{
    /// <summary>
    /// The span a range-scaled address covers: a fraction f of the type's scale gives
    /// MinPos + f * Range.
    /// </summary>
    public struct MemoryRange
    {
        public bool Enabled;
        public double MinPos;
        public double Range;

        public void Clear()
        {
            Enabled = false;
            MinPos = 0;
            Range = 0;
        }

        /// <summary>
        /// Reads "min..max", e.g. "-100..300" gives MinPos -100 and Range 400. Any text without
        /// ".." is no range and leaves the range as it is.
        /// </summary>
        public bool Set(string text)
        {
            int n = text.IndexOf("..");
            if (n < 0)
                return false;
            MinPos = Convert.ToDouble(text.Substring(0, n), NumberFormatInfo.InvariantInfo);
            Range = Convert.ToDouble(text.Remove(0, n + 2), NumberFormatInfo.InvariantInfo) - MinPos;
            Enabled = true;
            return true;
        }
    }

    public struct MemoryRangeVector3
    {
        public MemoryRange X, Y, Z;

        public void Clear()
        {
            X.Clear();
            Y.Clear();
            Z.Clear();
        }

        public void Apply(ref double x, ref double y, ref double z)
        {
            if (X.Enabled) x = x * X.Range + X.MinPos;
            if (Y.Enabled) y = y * Y.Range + Y.MinPos;
            if (Z.Enabled) z = z * Z.Range + Z.MinPos;
        }
    }
}
