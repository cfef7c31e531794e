using System.Collections.Generic;

namespace XSimGph
{
    /// <summary>
    /// One corner of an outline: a workpiece shape (X, Y) or a tool profile (X = radius,
    /// Y = height).
    /// </summary>
    public class XilogPathEntity
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// A tool of the tools database. Its holder and its no-cut part are cylinders
    /// (diameter, length) or STL models; the tool itself is built from its sizes, its Shape
    /// profile or its STL model.
    /// </summary>
    public class XilogTool
    {
        public int ID;
        public int HolderID;
        public ToolType Type;
        public double Diameter, Length;
        public List<XilogPathEntity> Shape;
        public string Stl;
        public string Px, Py, Pz, Rx, Ry, Rz;
        public double HolderDiameter, HolderLength;
        public string HolderStl;
        public double NoCutDiameter, NoCutLength;
        public string NoCutStl;
    }

    /// <summary>
    /// A head of the tools database: a box (Dx, Dy, Dz) or an STL model.
    /// </summary>
    public class XilogHead
    {
        public int ID;
        public int HolderID;
        public double Dx, Dy, Dz;
        public string Stl;
        public string Px, Py, Pz, Rx, Ry, Rz;
    }

    /// <summary>
    /// A library node (ID) placed on a device holder; its other keys are the values of the quoted
    /// variables in the library's lines.
    /// </summary>
    public class XilogDevice
    {
        public string ID;
        public int HolderID;
        public string Px, Py, Pz, Rx, Ry, Rz;
        public MachineConfiguration Cfg;

        /// <summary>
        /// Replaces each quoted name by its value; an unknown name becomes 0. Example with W=600:
        /// "\"W\"/2" gives "600/2".
        /// </summary>
        public string GetVariableValue(string name)
        {
            string s = null;
            int n = name.IndexOf("\"");
            int e = n < 0 ? -1 : name.IndexOf("\"", n + 1);
            while (e >= 0)
            {
                if (!Cfg.TryGetValue(name.Substring(n + 1, e - n - 1), ref s))
                {
                    s = "0";
                }
                name = name.Remove(n, e - n + 1).Insert(n, s);
                n = name.IndexOf("\"", n + s.Length);
                e = n < 0 ? -1 : name.IndexOf("\"", n + 1);
            }
            return name;
        }
    }

    /// <summary>
    /// One operation of a workpiece state (State) on the workpiece ID.
    /// </summary>
    public class XilogWorkPieceBase
    {
        public int State;
        public int ID;
    }

    /// <summary>
    /// Creates the workpiece ID on the stock holder HolderID: a box Dx, Dy, Dz or, with a Shape,
    /// that outline extruded by Dz.
    /// </summary>
    public class XilogWorkPiece : XilogWorkPieceBase
    {
        public int HolderID;
        public string Dx, Dy, Dz, Px, Py, Pz, Rx, Ry, Rz;
        public List<XilogPathEntity> Shape;
    }

    /// <summary>
    /// Moves the workpiece ID to the stock holder HolderID; 0 deletes it.
    /// </summary>
    public class XilogWorkPieceSwap : XilogWorkPieceBase
    {
        public int HolderID;
    }

    /// <summary>
    /// Splits the workpiece ID into its separate parts; the parts after the first become
    /// workpieces with NewIDs, in order.
    /// </summary>
    public class XilogWorkPieceSplit : XilogWorkPieceBase
    {
        public int[] NewIDs;
    }
}
