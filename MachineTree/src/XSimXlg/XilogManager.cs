/*
 * Parses text databases into tools and heads, variables, devices and per-area workpiece
 * operations, and serves them through lookups and First/Next readers. Every loader goes through
 * ReadLines, which turns each file line into a MachineConfiguration and keeps it by its first
 * parameter, and through the Text, Number, Integer, Pair, Placement and Shape helpers, which
 * supply defaults for missing keys. The tool, head, variable and device loaders add to what is
 * already held, so a caller clears before reloading, while a workpiece load replaces its whole
 * area. GetFirstDevice and GetFirstWorkPieceOperation reset the cursors that their GetNext methods
 * advance, so a First call must come before the Next calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using XSimGph;

namespace XSimXlg
{
    /// <summary>
    /// Holds the databases: tools and heads, variables, devices and the workpiece states of
    /// each stock area. Every database is a text file of NAME,KEY=VALUE,... lines; the NAME says
    /// what the line is (TOOL, HEAD, VAR, DEVICE, AREA, PIECE, SWAP, SPLIT) and other lines are
    /// skipped, so one file can hold several databases.
    /// </summary>
    public class XilogManager : IDisposable
    {
        /// <summary>
        /// Lookups scan Tools before Heads, each in load order, so the first loaded record with a
        /// given ID or holder ID hides any later record with the same value.
        /// </summary>
        private List<XilogTool> Tools = new List<XilogTool>();
        private List<XilogHead> Heads = new List<XilogHead>();
        private Dictionary<string, double> Variables = new Dictionary<string, double>();
        private List<XilogDevice> Devices = new List<XilogDevice>();
        /// <summary>
        /// Cursor of GetNextDevice; only GetFirstDevice sets it back to 0.
        /// </summary>
        private int DeviceIndex;
        /// <summary>
        /// One operation list per stock area number; loading an area swaps in a new list for that
        /// key.
        /// </summary>
        private Dictionary<int, List<XilogWorkPieceBase>> WorkPieces = new Dictionary<int, List<XilogWorkPieceBase>>();
        /// <summary>
        /// The list being walked, taken by reference from WorkPieces, so a later load of the same
        /// area installs a new list in the dictionary without changing the walk already in
        /// progress.
        /// </summary>
        private List<XilogWorkPieceBase> Operations;
        private int OperationIndex;
        /// <summary>
        /// The walk returns only operations whose State equals this value.
        /// </summary>
        private int OperationState;

        /// <summary>
        /// The lines named name (all lines when name is null); a missing file gives none.
        /// </summary>
        private static List<MachineConfiguration> ReadLines(string filename, string name)
        {
            List<MachineConfiguration> res = new List<MachineConfiguration>();
            if (File.Exists(filename))
            {
                foreach (string line in File.ReadAllLines(filename))
                {
                    MachineConfiguration cfg = new MachineConfiguration();
                    cfg.Create(line);
                    // A null name keeps every line, which LoadWorkPiecesStatesDatabase relies on
                    // to keep PIECE, SWAP and SPLIT lines in their relative file order.
                    if (name == null || cfg.FirstParameter == name)
                    {
                        res.Add(cfg);
                    }
                }
            }
            return res;
        }

        private static string Text(MachineConfiguration cfg, string key, string default_val)
        {
            string s = null;
            // s is used only when the key is found, so a key that is present wins over default_val
            // whatever its text.
            return cfg.TryGetValue(key, ref s) ? s : default_val;
        }

        private static double Number(MachineConfiguration cfg, string key)
        {
            // A missing key parses "0" and gives 0; a present value that is not a number throws
            // FormatException, and Integer throws the same way on decimals such as "1.5".
            return Convert.ToDouble(Text(cfg, key, "0"), NumberFormatInfo.InvariantInfo);
        }

        private static int Integer(MachineConfiguration cfg, string key)
        {
            return Convert.ToInt32(Text(cfg, key, "0"), NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// The offset PX, PY, PZ and the rotation RX, RY, RZ of a record, "0" when missing.
        /// </summary>
        private static void Placement(MachineConfiguration cfg, out string px, out string py, out string pz, out string rx, out string ry, out string rz)
        {
            px = Text(cfg, "PX", "0");
            py = Text(cfg, "PY", "0");
            pz = Text(cfg, "PZ", "0");
            rx = Text(cfg, "RX", "0");
            ry = Text(cfg, "RY", "0");
            rz = Text(cfg, "RZ", "0");
        }

        /// <summary>
        /// "a/b" gives a and b, e.g. "20/80" gives 20 and 80; a missing key gives 0 and 0.
        /// </summary>
        private static void Pair(MachineConfiguration cfg, string key, ref double a, ref double b)
        {
            // Only the first two parts are read, so "20/80/5" still gives 20 and 80.
            string[] strs = Text(cfg, key, "0/0").Split('/');
            a = Convert.ToDouble(strs[0], NumberFormatInfo.InvariantInfo);
            b = Convert.ToDouble(strs[1], NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// "x0/y0/x1/y1/..." gives one entity per pair; a missing key gives null.
        /// </summary>
        private static List<XilogPathEntity> Shape(MachineConfiguration cfg)
        {
            string s = null;
            if (!cfg.TryGetValue("SHAPE", ref s))
            {
                return null;
            }
            List<XilogPathEntity> res = new List<XilogPathEntity>();
            string[] strs = s.Split('/');
            // The condition n + 1 < strs.Length stops at the last full pair, so a lone trailing
            // value is dropped: "1/2/3" gives the single point (1, 2).
            for (int n = 0; n + 1 < strs.Length; n += 2)
            {
                XilogPathEntity ent = new XilogPathEntity();
                ent.X = Convert.ToDouble(strs[n], NumberFormatInfo.InvariantInfo);
                ent.Y = Convert.ToDouble(strs[n + 1], NumberFormatInfo.InvariantInfo);
                res.Add(ent);
            }
            return res;
        }

        public void ClearHeadsAndTools()
        {
            Tools.Clear();
            Heads.Clear();
        }

        public void LoadToolsDatabase(string filename)
        {
            // The file is read once for TOOL lines and again for HEAD lines, so each list keeps
            // file order; loading the same file twice without ClearHeadsAndTools duplicates every
            // record.
            foreach (MachineConfiguration cfg in ReadLines(filename, "TOOL"))
            {
                XilogTool t = new XilogTool();
                t.ID = Integer(cfg, "ID");
                t.HolderID = Integer(cfg, "HOLDER_ID");
                // Enum.Parse is called with ignoreCase true, so "flat" and "FLAT" both match; a
                // name that is not a ToolType member throws ArgumentException.
                t.Type = (ToolType)Enum.Parse(typeof(ToolType), Text(cfg, "TYPE", "Flat"), true);
                Pair(cfg, "CYL", ref t.Diameter, ref t.Length);
                t.Shape = Shape(cfg);
                t.Stl = Text(cfg, "STL", "");
                Placement(cfg, out t.Px, out t.Py, out t.Pz, out t.Rx, out t.Ry, out t.Rz);
                Pair(cfg, "HOLDER", ref t.HolderDiameter, ref t.HolderLength);
                t.HolderStl = Text(cfg, "HOLDER_STL", "");
                Pair(cfg, "NO_CUT", ref t.NoCutDiameter, ref t.NoCutLength);
                t.NoCutStl = Text(cfg, "NO_CUT_STL", "");
                Tools.Add(t);
            }
            foreach (MachineConfiguration cfg in ReadLines(filename, "HEAD"))
            {
                XilogHead h = new XilogHead();
                h.ID = Integer(cfg, "ID");
                h.HolderID = Integer(cfg, "HOLDER_ID");
                h.Dx = Number(cfg, "DX");
                h.Dy = Number(cfg, "DY");
                h.Dz = Number(cfg, "DZ");
                h.Stl = Text(cfg, "STL", "");
                Placement(cfg, out h.Px, out h.Py, out h.Pz, out h.Rx, out h.Ry, out h.Rz);
                Heads.Add(h);
            }
        }

        /// <summary>
        /// Tools are searched before heads; the first match wins.
        /// </summary>
        public bool GetToolOrHeadWithID(int id, ref XilogTool tool, ref XilogHead head)
        {
            return GetToolOrHead(id, false, ref tool, ref head);
        }

        public bool GetToolOrHeadWithHolderID(int holder_id, ref XilogTool tool, ref XilogHead head)
        {
            return GetToolOrHead(holder_id, true, ref tool, ref head);
        }

        /// <summary>
        /// The first tool, else the first head, whose ID (its HolderID when holder) is id.
        /// </summary>
        private bool GetToolOrHead(int id, bool holder, ref XilogTool tool, ref XilogHead head)
        {
            // Both outputs are cleared first, so on success exactly one of them is set and on
            // failure both are null.
            tool = null;
            head = null;
            foreach (XilogTool t in Tools)
            {
                // A matching tool returns before any head is checked, so a head that shares the id
                // is never found.
                if ((holder ? t.HolderID : t.ID) == id)
                {
                    tool = t;
                    return true;
                }
            }
            foreach (XilogHead h in Heads)
            {
                if ((holder ? h.HolderID : h.ID) == id)
                {
                    head = h;
                    return true;
                }
            }
            return false;
        }

        public void GetListOfStlModels(List<string> lst)
        {
            // Adds to the caller's list without clearing it: three entries per tool and one per
            // head, with repeated file names kept.
            foreach (XilogTool t in Tools)
            {
                lst.Add(t.Stl);
                lst.Add(t.HolderStl);
                lst.Add(t.NoCutStl);
            }
            foreach (XilogHead h in Heads)
            {
                lst.Add(h.Stl);
            }
            // Every empty string is removed, including any the caller's list already held; each
            // pass searches again from the start.
            int n = lst.IndexOf("");
            while (n >= 0)
            {
                lst.RemoveAt(n);
                n = lst.IndexOf("");
            }
        }

        public void ClearVariables()
        {
            Variables.Clear();
        }

        /// <summary>
        /// Every KEY=VALUE of a VAR line is one variable; a later line overrides an earlier one.
        /// </summary>
        public void LoadVariablesDatabase(string filename)
        {
            foreach (MachineConfiguration cfg in ReadLines(filename, "VAR"))
            {
                for (int n = 0; n < cfg.Count; n++)
                {
                    // Commands and Values are read by the same index up to cfg.Count; the indexer
                    // overwrites an existing name, and a value that is not a number throws
                    // FormatException.
                    Variables[cfg.Commands[n]] = Convert.ToDouble(cfg.Values[n], NumberFormatInfo.InvariantInfo);
                }
            }
        }

        public bool GetVariableValue(string name, ref double value)
        {
            // TryGetValue assigns its out argument even on a miss, so the caller's value becomes 0
            // when name is unknown.
            return Variables.TryGetValue(name, out value);
        }

        public void ClearDevices()
        {
            Devices.Clear();
        }

        public void LoadDevicesDatabase(string filename)
        {
            foreach (MachineConfiguration cfg in ReadLines(filename, "DEVICE"))
            {
                XilogDevice d = new XilogDevice();
                // The whole record is kept so a caller can read keys beyond the ones copied here;
                // the ID stays text, unlike tool and head IDs.
                d.Cfg = cfg;
                d.ID = Text(cfg, "ID", "");
                d.HolderID = Integer(cfg, "HOLDER_ID");
                Placement(cfg, out d.Px, out d.Py, out d.Pz, out d.Rx, out d.Ry, out d.Rz);
                Devices.Add(d);
            }
        }

        public XilogDevice GetFirstDevice()
        {
            DeviceIndex = 0;
            return GetNextDevice();
        }

        public XilogDevice GetNextDevice()
        {
            // The post-increment returns the current device and then advances; once past the end
            // every call returns null until GetFirstDevice is called.
            return DeviceIndex < Devices.Count ? Devices[DeviceIndex++] : null;
        }

        /// <summary>
        /// The area of a workpiece states file is the ID of its AREA line, 0 without one.
        /// </summary>
        public int GetWorkPieceStatesArea(string filename)
        {
            List<MachineConfiguration> lst = ReadLines(filename, "AREA");
            // Only the first AREA line counts; a missing file also gives 0 because ReadLines
            // returns an empty list.
            return lst.Count > 0 ? Integer(lst[0], "ID") : 0;
        }

        public void ClearWorkPiecesStates(int area)
        {
            // Removing an area that was never loaded does nothing.
            WorkPieces.Remove(area);
        }

        /// <summary>
        /// PIECE, SWAP and SPLIT lines are kept in file order.
        /// </summary>
        public void LoadWorkPiecesStatesDatabase(int area, string filename)
        {
            List<XilogWorkPieceBase> lst = new List<XilogWorkPieceBase>();
            foreach (MachineConfiguration cfg in ReadLines(filename, null))
            {
                XilogWorkPieceBase op;
                if (cfg.FirstParameter == "PIECE")
                {
                    XilogWorkPiece p = new XilogWorkPiece();
                    p.HolderID = Integer(cfg, "HOLDER_ID");
                    p.Dx = Text(cfg, "DX", "0");
                    p.Dy = Text(cfg, "DY", "0");
                    p.Dz = Text(cfg, "DZ", "0");
                    Placement(cfg, out p.Px, out p.Py, out p.Pz, out p.Rx, out p.Ry, out p.Rz);
                    p.Shape = Shape(cfg);
                    op = p;
                }
                else if (cfg.FirstParameter == "SWAP")
                {
                    XilogWorkPieceSwap s = new XilogWorkPieceSwap();
                    s.HolderID = Integer(cfg, "HOLDER_ID");
                    op = s;
                }
                else if (cfg.FirstParameter == "SPLIT")
                {
                    XilogWorkPieceSplit s = new XilogWorkPieceSplit();
                    // RemoveEmptyEntries drops empty parts, so "3//4" gives 3 and 4, and a missing
                    // NEW_ID gives an empty array.
                    s.NewIDs = Array.ConvertAll(Text(cfg, "NEW_ID", "").Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries), Convert.ToInt32);
                    op = s;
                }
                else
                {
                    continue;
                }
                // STATE and ID are read after the branch, for all three kinds, and are 0 when
                // missing.
                op.State = Integer(cfg, "STATE");
                op.ID = Integer(cfg, "ID");
                lst.Add(op);
            }
            // The area's previous operations are replaced, not extended.
            WorkPieces[area] = lst;
        }

        /// <summary>
        /// The operations of one state of an area, in file order; null when there is none.
        /// </summary>
        public XilogWorkPieceBase GetFirstWorkPieceOperation(int area, int id)
        {
            // On a miss TryGetValue sets Operations to null; the empty list put in its place makes
            // the walk return null at once.
            if (!WorkPieces.TryGetValue(area, out Operations))
            {
                Operations = new List<XilogWorkPieceBase>();
            }
            OperationState = id;
            OperationIndex = 0;
            return GetNextWorkPieceOperation();
        }

        public XilogWorkPieceBase GetNextWorkPieceOperation()
        {
            // The null check covers GetNextWorkPieceOperation called before any First call or
            // after Dispose.
            while (Operations != null && OperationIndex < Operations.Count)
            {
                // Example: with PIECE STATE=1, SWAP STATE=2, PIECE STATE=1 in the file, a walk for
                // state 1 returns the first PIECE, then the second, then null.
                XilogWorkPieceBase op = Operations[OperationIndex++];
                if (op.State == OperationState)
                {
                    return op;
                }
            }
            return null;
        }

        public void Dispose()
        {
            ClearHeadsAndTools();
            ClearVariables();
            ClearDevices();
            WorkPieces.Clear();
            // The collections are emptied but kept, so the manager can be loaded again; clearing
            // Operations ends any walk in progress.
            Operations = null;
        }
    }
}
