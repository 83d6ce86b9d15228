/*
 * Defines a tree node that carries edit, delete, properties and radio flags, plus flag enums for
 * clipboard and move permissions. Clone builds a copy through the base clone and then CopySource,
 * so the extra flags travel with each copied node. The virtual hooks return empty defaults for
 * derived nodes to override. KeepState saves the checked and expanded state, and RestoreState
 * later reapplies it, so KeepState must run first.
 */
namespace Welvitor.Controls
{

	using System;
	using System.Windows.Forms;

	[Flags()]
	public enum ClipboardBits
	{
		None = 0x00,
		Cut = 0x01,
		Copy = 0x02,
		Paste = 0x04,

		/// <summary>
		/// Cut|Copy|Paste is 1+2+4 = 7.
		/// </summary>
		All = 0x07	// everything is allowed
	}

	[Flags()]
	public enum MoveNodeBits
	{
		None = 0x00,
		Insert = 0x01,
		AddChild = 0x02,
		Link = 0x04,
	}


	public class TreeControlNode : TreeNode
	{
		// local variables
		private bool m_bEditable = false;
		private bool m_bCanDelete = false;
		private bool m_bHasProperties = false;
		private bool m_bRadioNode = false;
		private bool m_bIsChecked;
		private bool m_bIsExpanded;

		// TreeNode.Clone creates the copy of a node through the parameterless constructor of its
		// type.
		public TreeControlNode()
		{
		}


		public TreeControlNode(string text) : base(text)
		{
		}

		/// <summary>
		/// Copies Tag as a reference, so the copy shares the same Tag object. Kept state and
		/// children are not copied here.
		/// </summary>
		public virtual void CopySource(TreeControlNode src)
		{
			Text = src.Text;
			ImageIndex = src.ImageIndex;
			SelectedImageIndex = src.SelectedImageIndex;
			Checked = src.Checked;
			Tag = src.Tag;
			m_bEditable = src.m_bEditable;
			m_bCanDelete = src.m_bCanDelete;
			m_bHasProperties = src.m_bHasProperties;
			m_bRadioNode = src.m_bRadioNode;
		}

		/// <summary>
		/// TreeNode.Clone copies children through this same override, so every node of the copy gets
		/// CopySource from the node it copies.
		/// </summary>
		public override object Clone()
		{
			TreeControlNode copy = (TreeControlNode)base.Clone();
			copy.CopySource(this);
			return copy;
		}

		/// <summary>
		/// None means this node accepts no move of source.
		/// </summary>
		public virtual MoveNodeBits CanMoveNode(TreeControlNode source)
		{
			return MoveNodeBits.None;
		}

		public virtual void UpdateLabel(TreeControlNode parent)
		{
		}


		public virtual void OnLabelChanged(string label)
		{
		}


		public virtual ContextMenu ActiveContextMenu()
		{
			return null;
		}


		public virtual ClipboardBits ClipboardActions()
		{
			return ClipboardBits.None;
		}


		public virtual void OnSelected()
		{
		}


		public virtual void OnChecked()
		{
		}


		internal void KeepState()
		{
			m_bIsChecked = Checked;
			m_bIsExpanded = IsExpanded;
		}


		/// <summary>
		/// Only expands and never collapses, so a node collapsed at KeepState but expanded since
		/// then stays expanded.
		/// </summary>
		internal void RestoreState()
		{
			Checked = m_bIsChecked;
			if (m_bIsExpanded)
			{
				Expand();
			}
		}


		public bool Editable
		{
			get
			{
				return m_bEditable;
			}

			set
			{
				m_bEditable = value;
			}
		}


		public bool CanDelete
		{
			get
			{
				return m_bCanDelete;
			}

			set
			{
				m_bCanDelete = value;
			}
		}


		public bool HasProperties
		{
			get
			{
				return m_bHasProperties;
			}

			set
			{
				m_bHasProperties = value;
			}
		}


		/// <summary>
		/// This declaration hides TreeNode.Text, so code holding a TreeNode reference bypasses
		/// overrides of it.
		/// </summary>
		public virtual string Text
		{
			get
			{
				return base.Text;
			}

			set
			{
				base.Text = value;
			}
		}


		public bool RadioNode
		{
			get
			{
				return m_bRadioNode;
			}

			set
			{
				m_bRadioNode = value;
				// With three children, child 0 becomes checked and children 1 and 2 unchecked.
				// Setting false leaves the children as they are.
				if (m_bRadioNode && Nodes.Count > 0)
				{
					Nodes[0].Checked = true;
					for (int i = 1; i < Nodes.Count; i++)
					{
						Nodes[i].Checked = false;
					}
				}
			}
		}
	}
}
