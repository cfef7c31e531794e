using System;
using System.Collections.Generic;
using System.Globalization;

namespace XSimMem
{
    /// <summary>
    /// Parses address texts and reads and writes the byte image of the controller's PLC memory.
    /// The host hands the image in through ReadMemory and refreshes it from the controller; the
    /// engine simulates only while it is set. Values are little-endian.
    /// </summary>
    public class MemManager : IDisposable
    {
        public byte[] ReadMemory;
        /// <summary>
        /// The bytes the parsed addresses cover: those the host fetches from the controller, and
        /// those the engine writes, which the host sends back.
        /// </summary>
        public readonly HashSet<int> ReadBytes = new HashSet<int>();
        public readonly HashSet<int> WriteBytes = new HashSet<int>();
        private int memoryModel;
        private bool hexAddresses;
        private bool writing;

        public MemManager()
        {
            ReadMemory = null;
            memoryModel = 0;
            hexAddresses = false;
            writing = false;
        }

        /// <summary>
        /// The model is the host's own number for the controller's memory layout; it is kept for
        /// the host. use_hex makes the address numbers hexadecimal.
        /// </summary>
        public void SetMemoryModel(int model, bool use_hex)
        {
            memoryModel = model;
            hexAddresses = use_hex;
        }

        public int GetMemoryModel()
        {
            return memoryModel;
        }

        public bool IsHexAddresses()
        {
            return hexAddresses;
        }

        public void SetAsReadAddress()
        {
            writing = false;
        }

        public void SetAsWriteAddress()
        {
            writing = true;
        }

        public void UsingAddress(MemoryAddress address)
        {
            var used = writing ? WriteBytes : ReadBytes;
            for (int i = 0; i < address.Size; i++)
                used.Add(address.Address + i);
        }

        /// <summary>
        /// Reads "[-][%]Tn[.b]": T is B (byte), W (word) or D (double word), n the byte address,
        /// b a bit. Any other text, a plain number for one, leaves the address disabled and gives
        /// false; the prefixes it starts with are still recorded. Kdiv and ActVal are kept, so a
        /// divider set before (CommandButton.CheckAdditionalOptions) stays.
        /// </summary>
        public bool GetAddressAndType(string text, ref MemoryAddress address)
        {
            address.Enabled = address.NegPrefix = address.PercentPrefix = false;
            address.Address = address.Size = 0;
            address.Bit = -1;
            if (text == null)
                return false;
            int i = 0;
            if (i < text.Length && text[i] == '-')
            {
                address.NegPrefix = true;
                i++;
            }
            if (i < text.Length && text[i] == '%')
            {
                address.PercentPrefix = true;
                i++;
            }
            char t = i < text.Length ? text[i] : ' ';
            int size = t == 'B' ? 1 : t == 'W' ? 2 : t == 'D' ? 4 : 0;
            if (size == 0)
                return false;
            string[] parts = text.Substring(i + 1).Split('.');
            var style = hexAddresses ? NumberStyles.AllowHexSpecifier : NumberStyles.None;
            if (parts.Length > 2 || !int.TryParse(parts[0], style, CultureInfo.InvariantCulture, out address.Address))
                return false;
            if (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out address.Bit))
                return false;
            address.Size = size;
            address.Enabled = true;
            UsingAddress(address);
            return true;
        }

        /// <summary>
        /// As GetAddressAndType, with an optional "/divider" after the address. For a plain number
        /// the prefixes are removed from text, which the caller then reads as a literal.
        /// </summary>
        public bool GetAddressAndTypeAndDivider(ref string text, ref MemoryAddress address)
        {
            string[] parts = text.Split('/');
            if (GetAddressAndType(parts[0], ref address))
            {
                if (parts.Length > 1)
                    address.Kdiv = Convert.ToDouble(parts[1], NumberFormatInfo.InvariantInfo);
                return true;
            }
            text = text.Remove(0, (address.NegPrefix ? 1 : 0) + (address.PercentPrefix ? 1 : 0));
            return false;
        }

        private int Read(ref MemoryAddress address)
        {
            int v = 0;
            for (int i = address.Size - 1; i >= 0; i--)
                v = (v << 8) | ReadMemory[address.Address + i];
            return v;
        }

        /// <summary>
        /// Reads the address into ActVal and says whether the value changed since the last read.
        /// </summary>
        public bool GetValue(ref MemoryAddress address)
        {
            if (!address.Enabled || ReadMemory == null)
                return false;
            int v = Read(ref address);
            if (address.Bit >= 0)
                v = (v >> address.Bit) & 1;
            if (v == address.ActVal)
                return false;
            address.ActVal = v;
            return true;
        }

        /// <summary>
        /// Reads the address into ActVal and returns the value scaled by the divider.
        /// </summary>
        public double GetValue(ref MemoryAddress address, int divider)
        {
            GetValue(ref address);
            return (double)address.ActVal / divider;
        }

        public bool GetValues(ref MemoryAddressVector3 vector)
        {
            bool x = GetValue(ref vector.X);
            bool y = GetValue(ref vector.Y);
            return GetValue(ref vector.Z) || x || y;
        }

        /// <summary>
        /// Writes ActVal into the image; a bit address sets or clears only its bit.
        /// </summary>
        public void SetValue(ref MemoryAddress address)
        {
            if (!address.Enabled || ReadMemory == null)
                return;
            int v = address.ActVal;
            if (address.Bit >= 0)
            {
                int mask = 1 << address.Bit;
                v = v != 0 ? Read(ref address) | mask : Read(ref address) & ~mask;
            }
            for (int i = 0; i < address.Size; i++)
                ReadMemory[address.Address + i] = (byte)(v >> (8 * i));
        }

        /// <summary>
        /// A PLC_R entry of a tool or stock, "address/Pa[range][/divider]", feeds component a (X, Y
        /// or Z) of the position. The range is read only by the form with ranges.
        /// </summary>
        public void DecodePlcRPositionCommand(string text, ref MemoryAddressVector3 position)
        {
            var ranges = new MemoryRangeVector3();
            DecodePlcRPositionCommand(text, ref position, ref ranges, false);
        }

        public void DecodePlcRPositionCommand(string text, ref MemoryAddressVector3 position, ref MemoryRangeVector3 ranges)
        {
            DecodePlcRPositionCommand(text, ref position, ref ranges, true);
        }

        private void DecodePlcRPositionCommand(string text, ref MemoryAddressVector3 position, ref MemoryRangeVector3 ranges, bool useRanges)
        {
            string[] strs = text.Split('/');
            if (strs.Length < 2 || strs[1].Length < 2)
                return;
            var addr = new MemoryAddress();
            var range = new MemoryRange();
            addr.Clear();
            range.Clear();
            GetAddressAndType(strs[0], ref addr);
            if (useRanges && range.Set(strs[1].Substring(2)))
                addr.SetDividerForRange();
            if (strs.Length > 2)
                addr.Kdiv = Convert.ToDouble(strs[2], NumberFormatInfo.InvariantInfo);
            switch (strs[1][1])
            {
                case 'X': position.X = addr; ranges.X = range; break;
                case 'Y': position.Y = addr; ranges.Y = range; break;
                case 'Z': position.Z = addr; ranges.Z = range; break;
            }
        }

        protected virtual void Dispose(bool ManualDispose)
        {
            if (ManualDispose == true)
                ReadMemory = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
