using System;

namespace XSimMem
{
    /// <summary>
    /// One address of the PLC memory image: Size bytes (1, 2 or 4) at Address, or one Bit of them.
    /// ActVal is the raw value last read or the value to write; a position is ActVal / Kdiv.
    /// </summary>
    public struct MemoryAddress
    {
        public int Address;
        public int Size;
        public int Bit;
        public int ActVal;
        public double Kdiv;
        public bool Enabled;
        public bool NegPrefix;
        public bool PercentPrefix;

        public void Clear()
        {
            Address = 0;
            Size = 0;
            Bit = -1;
            ActVal = 0;
            Kdiv = 1;
            Enabled = false;
            NegPrefix = false;
            PercentPrefix = false;
        }

        /// <summary>
        /// The divider becomes the largest value of the type, so ActVal / Kdiv runs from 0 to 1
        /// across the type's scale: 255 for a byte, 65535 for a word, 2147483647 for a double word.
        /// </summary>
        public void SetDividerForRange()
        {
            Kdiv = Bit >= 0 ? 1 : Size == 4 ? int.MaxValue : (1 << (8 * Size)) - 1;
        }
    }

    public struct MemoryAddressVector3
    {
        public MemoryAddress X, Y, Z;

        public void Clear()
        {
            X.Clear();
            Y.Clear();
            Z.Clear();
        }

        public bool IsDisabled()
        {
            return !X.Enabled && !Y.Enabled && !Z.Enabled;
        }

        /// <summary>
        /// Only the enabled components are written, so literal sizes set at load time are kept.
        /// </summary>
        public void GetValues(ref double x, ref double y, ref double z)
        {
            if (X.Enabled) x = X.ActVal / X.Kdiv;
            if (Y.Enabled) y = Y.ActVal / Y.Kdiv;
            if (Z.Enabled) z = Z.ActVal / Z.Kdiv;
        }

        /// <summary>
        /// A cylinder's X size is its diameter, which is also its Y size.
        /// </summary>
        public void GetValues(ref double x, ref double y, ref double z, bool cylinder)
        {
            GetValues(ref x, ref y, ref z);
            if (cylinder)
                y = x;
        }
    }
}
