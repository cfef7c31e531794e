/*
 * A tree of machine parts, each node built from one configuration line whose first comma field
 * becomes its name. Names are joined down the tree into CompleteName, which the two lookups search
 * depth-first. A node may own a native assembly of solids. DeleteAllNodes frees each child's
 * solids, destroys its assembly and disposes it, and that disposal repeats the work for the
 * child's own children, so one call releases a whole subtree. The Is* properties classify a node
 * only by which keys its configuration holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Linq;
public class MCHTreeNode : IDisposable
{
	private object ViewLock;
	public MCHTreeNode Parent;
	public string Name;
	public MachineConfiguration Cfg;
	public string CompleteName;
	public int Level;
	public unsafe void* Assembly;
	public NodeMaterial Material;
	public MCHAxis MchAxis;
	public BoxExtents BoundingBox;
	public List<MCHTreeNode> Nodes;
	public unsafe MCHTreeNode(object view_lock, MCHTreeNode owner, string line)
	{
		this.Nodes = new List<MCHTreeNode>();
		this.ViewLock = view_lock;
		this.Cfg = new MachineConfiguration();
		this.Parent = owner;
		this.Cfg.Create(line);
		this.Name = this.Cfg.FirstParameter;
		this.CompleteName = "";
		this.Assembly = null;
		this.Material = null;
		this.MchAxis = null;
		this.BoundingBox.Clear();
		// A node without owner keeps Level -1 and an empty CompleteName. Below it, level-0 names
		// stand alone and deeper ones are joined with '_': root, then MACHINE gives "MACHINE",
		// then X under it gives "MACHINE_X".
		if (owner == null)
		{
			this.Level = -1;
		}
		else
		{
			this.Level = owner.Level + 1;
			if (this.Level == 0)
			{
				this.CompleteName = this.Name;
			}
			else
			{
				this.CompleteName = owner.CompleteName + "_" + this.Name;
			}
		}
	}
	private void DisposeMembers()
	{
		if (this.Cfg != null)
		{
			this.Cfg.Dispose();
		}
		this.DeleteAllNodes();
		if (this.Nodes is IDisposable)
		{
			((IDisposable)this.Nodes).Dispose();
		}
	}
	public unsafe void DeleteAllNodes()
	{
		if (this.Nodes.Count > 0)
		{
			do
			{
				// Takes the last child and unlinks it before freeing anything, so each pass
				// shrinks the list by one.
				MCHTreeNode node = this.Nodes[this.Nodes.Count - 1];
				this.Nodes.Remove(node);
				void* assembly = node.Assembly;
				if (assembly != null)
				{
					_LtSessionPrim* solid = Module1.LiViAssemblyGetFirstSolid(assembly);
					// Re-fetches the first solid after each release, so the loop ends only once
					// the assembly reports none; solids are cleared before the assembly itself is
					// destroyed.
					while (solid != null)
					{
						SessionPrimData* data = Module1.GetSessionPrimData(solid);
						if (data != null)
						{
							Module1.DeleteSessionPrimData(data);
						}
						CommonFunctions.ReleaseGraphicSolid(this.ViewLock, ref solid, assembly);
						solid = Module1.LiViAssemblyGetFirstSolid(assembly);
					}
					Module1.LiViAssemblyDestroy(node.Assembly);
					node.Assembly = null;
				}
				if (node != null)
				{
					// Disposing the child runs its own DeleteAllNodes, so grandchildren are freed
					// the same way.
					node.Dispose();
				}
			}
			while (this.Nodes.Count > 0);
		}
	}
	/// <summary>
	/// Pre-order search by exact CompleteName: a child is checked, then its descendants, before the
	/// next sibling. An empty name returns null at once.
	/// </summary>
	public MCHTreeNode GetNodeWithName(string name)
	{
		if (name != "")
		{
			int i = 0;
			if (0 < this.Nodes.Count)
			{
				do
				{
					if (this.Nodes[i].CompleteName == name)
					{
						return this.Nodes[i];
					}
					MCHTreeNode nodeWithName = this.Nodes[i].GetNodeWithName(name);
					if (nodeWithName != null)
					{
						return nodeWithName;
					}
					i++;
				}
				while (i < this.Nodes.Count);
			}
		}
		return null;
	}
	public MCHTreeNode FindNodeWithName(string name)
	{
		// A leading '*' turns the rest into a suffix, so "*_SPINDLE" matches "HEAD_SPINDLE". A '*'
		// elsewhere also enables the suffix test, with the whole name, star included, as the
		// suffix. Without any '*' only exact matches count.
		int star = name.IndexOf("*");
		string suffix;
		if (star == 0)
		{
			suffix = name.Remove(0, 1);
		}
		else
		{
			suffix = name;
		}
		int i = 0;
		if (0 < this.Nodes.Count)
		{
			do
			{
				if (this.Nodes[i].CompleteName == name)
				{
					return this.Nodes[i];
				}
				if (star >= 0)
				{
					int index = this.Nodes[i].CompleteName.LastIndexOf(suffix);
					// The last occurrence must end exactly where CompleteName ends, which makes
					// this an ends-with check.
					if (index >= 0 && suffix.Length + index == this.Nodes[i].CompleteName.Length)
					{
						return this.Nodes[i];
					}
				}
				MCHTreeNode node = this.Nodes[i].FindNodeWithName(name);
				if (node != null)
				{
					return node;
				}
				i++;
			}
			while (i < this.Nodes.Count);
		}
		return null;
	}
	public unsafe void DeleteAssemblySolids(void* assembly)
	{
		_LtSessionPrim* solid = Module1.LiViAssemblyGetFirstSolid(assembly);
		while (solid != null)
		{
			SessionPrimData* data = Module1.GetSessionPrimData(solid);
			if (data != null)
			{
				Module1.DeleteSessionPrimData(data);
			}
			CommonFunctions.ReleaseGraphicSolid(this.ViewLock, ref solid, assembly);
			solid = Module1.LiViAssemblyGetFirstSolid(assembly);
		}
	}
	/// <summary>
	/// The kernel's linear or rotary axis for MchAxis, moving the assembly of solid, created at the
	/// axis's current position and stored in MchAxis.Axis. The axis has no travel limits.
	/// </summary>
	public unsafe void CreateAxis(void* session, _LtSessionPrim* solid)
	{
		MCHAxis ax = this.MchAxis;
		if (ax == null || solid == null)
		{
			return;
		}
		// Packs the origin into o[0..2] and the direction into o[3..5]; the linear axis receives
		// only the direction.
		double* o = stackalloc double[6];
		o[0] = ax.Ox;
		o[1] = ax.Oy;
		o[2] = ax.Oz;
		o[3] = ax.Vx;
		o[4] = ax.Vy;
		o[5] = ax.Vz;
		if (ax.Linear)
		{
			ax.Axis = Module1.LiViLinearAxisCreate(session, solid, o + 3, -1e9, 1e9, ax.GetPos());
		}
		else
		{
			ax.Axis = Module1.LiViRotaryAxisCreate(session, solid, o, o + 3, 0, -1e9, 1e9, ax.GetPos());
		}
	}
	public bool IsStock
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.Cfg.ContainsKey("STOCK");
		}
	}
	public bool IsTool
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.Cfg.ContainsKey("TOOL");
		}
	}
	public bool IsRuntimeObject
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			// True when any size key or CYL is present, but never for a node that also has STOCK
			// or TOOL.
			return (this.Cfg.ContainsKey("PLC_SX") || this.Cfg.ContainsKey("PLC_SY") || this.Cfg.ContainsKey("PLC_SZ") || this.Cfg.ContainsKey("CYL")) && !this.Cfg.ContainsKey("STOCK") && !this.Cfg.ContainsKey("TOOL");
		}
	}
	public bool IsIdObject
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get
		{
			return this.Cfg.ContainsKey("PLC_ID") || this.Cfg.ContainsKey("HOLDER_ID");
		}
	}
	protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
	{
		if (disposing)
		{
			this.DisposeMembers();
		}
	}
	public void Dispose()
	{
		this.Dispose(true);
		GC.SuppressFinalize(this);
	}
}
