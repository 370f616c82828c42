using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System;

namespace Galravo.XmlToolsLibrary
{
  //  Creates a custom tree view to colour part of the text of a node.
  //  Also makes the treeview background white and single colour fill selected node background
  //  and implements copy
#pragma warning disable CA1001 // Warning: this type owns disposable field(s)
  internal class XmlTreeViewBase : TreeView
#pragma warning restore CA1001
  {
    // Colors to paint the text of attributes.
    private readonly Color attributeColor = Color.Red;
    private readonly Color highlightAttributeColor = Color.LightSalmon;

    // Colors to paint the text content of elements.
    private readonly Color contentColor = Color.Green;
    private readonly Color highlightContentColor = Color.LawnGreen;

    // Colors to paint the text of tags.
    private readonly Color tagColor = Color.Blue;
    private readonly Color highlightTagColor = Color.Cyan;

    private readonly Color noFocusHighlightColor = SystemColors.InactiveCaption;

    private readonly Padding nodeTextPad = new(2); // Padding that spans left, top, right, bottom.

    private SolidBrush noFocusBkBrush;
    private SolidBrush backBrush;
    private TreeNode mouseDownNode;
    private StringFormat format;

    /// <summary>
    /// Styles, format and brushes are set up here and not in the constructor. Painting relies on
    /// backBrush, so OnPaint must not run before this method.
    /// </summary>
    protected override void OnCreateControl()
    {
      base.OnCreateControl();

      // Create a single StringFormat object to use in measurement
      format = StringFormat.GenericTypographic;
      //Add flag to string format to measure space at the end
      format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;

      // Take control of painting
      SetStyle(ControlStyles.UserPaint, true);
      // AllPaintingInWmPaint together with UserPaint routes all drawing through OnPaint, and the
      // double buffer removes the flicker of painting row by row.
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);
      SetStyle(ControlStyles.OptimizedDoubleBuffer, true);

      // Create brushes used to paint background and other elements
      backBrush = new SolidBrush(BackColor);

      noFocusBkBrush = new SolidBrush(noFocusHighlightColor);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Dispose of brushes
        if (backBrush != null)
        {
          backBrush.Dispose();
          backBrush = null;
        }
        if (noFocusBkBrush != null)
        {
          noFocusBkBrush.Dispose();
          noFocusBkBrush = null;
        }
      }
      base.Dispose(disposing);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
      base.OnKeyUp(e);

      if ((e.Control) && (e.KeyCode == Keys.C) && (SelectedNode != null))
        Clipboard.SetText(SelectedNode.Text);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);

      mouseDownNode = HitTest(e.Location).Node;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);

      mouseDownNode = null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      if (Nodes.Count > 0)
      {
        // Rows are stepped by the first root node's height, which assumes every row has that same
        // height; one extra row past the bottom is painted so that a partial row is also covered.
        int nodeHeight = Nodes[0].Bounds.Height;
        // Loop through all visible positions in the control.
        for (int pos = 0; pos <= ClientRectangle.Height; pos += nodeHeight)
        {
          // Hit-testing at x = 0 finds a node by its row, whatever its indent.
          TreeNode node = GetNodeAt(0, pos); // Get the node at the position
          if (node != null)
          {
            // Create a DrawTreeNodeEventArgs to paint the node
            DrawTreeNodeEventArgs drawEventArgs = new(e.Graphics, node, e.ClipRectangle, GetNodeStates(node));
            DrawCustomNode(ref drawEventArgs); // Paint the node
          }
          else
            // Paint the unused area of a row using background colour
            e.Graphics.FillRectangle(backBrush, 0, pos, ClientRectangle.Width, nodeHeight);
        }
      }
      else
        e.Graphics.FillRectangle(backBrush, ClientRectangle);
    }

    /// <summary>
    /// Left empty so the background is not painted before OnPaint, which would flicker; OnPaint
    /// fills every row itself.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
      // Do nothing as we will take care of painting the background in OnPaint()
    }

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
      if (e.Node.Tag is XmlTreeNodeDetails)
        DrawCustomNode(ref e);
      else
        e.DrawDefault = true;

      base.OnDrawNode(e);
    }

    private void DrawCustomNode(ref DrawTreeNodeEventArgs e)
    {
      XmlTreeNodeDetails nodeDetails = e.Node.Tag as XmlTreeNodeDetails;
      if (nodeDetails == null)
      {
        e.DrawDefault = true;
        return;
      }

      // Use this render hint for increased clarity
      e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

      // A node scrolled out of view or collapsed has zero-width bounds, so nothing is drawn and
      // its width is not measured.
      if (e.Bounds.Width == 0)
        return;

      // Get the rectangle of the node. Each drawn element removes its width
      // from this rectangle, keeping the available drawing area updated.
      RectangleF availableRect = e.Node.Bounds;
      // Set the width of the node if not done before.
      if (nodeDetails.WidthIsDirty)
        nodeDetails.Width = (int)MeasureCustomNode(e.Graphics, nodeDetails);

      // Paint the background appropriately for a selected node
      if ((e.State & TreeNodeStates.Focused) != 0)
      {
        // Paint the node with highlight background
        if (availableRect.Left - nodeTextPad.Left > 0)
          e.Graphics.FillRectangle(backBrush, 0, availableRect.Top, availableRect.Left - nodeTextPad.Left, availableRect.Height);

        // The highlight spans the text plus padding on both sides, starting nodeTextPad.Left
        // before the text. With the default Padding(2), a text 100 wide gets a 104-wide bar.
        e.Graphics.FillRectangle(Focused ? SystemBrushes.Highlight : noFocusBkBrush, availableRect.Left - nodeTextPad.Left, availableRect.Top, nodeDetails.Width + nodeTextPad.Horizontal, availableRect.Height);

        if (availableRect.Left + nodeDetails.Width + nodeTextPad.Right < ClientRectangle.Right)
          e.Graphics.FillRectangle(backBrush, availableRect.Left + nodeDetails.Width + nodeTextPad.Right, availableRect.Y, ClientRectangle.Right - availableRect.Left, availableRect.Height);
      }
      else
        e.Graphics.FillRectangle(backBrush, 0, e.Node.Bounds.Y, ClientRectangle.Width, e.Node.Bounds.Height);

      // Check if it has child nodes
      if (e.Node.GetNodeCount(false) > 0)
      {
        string expandIndicator = e.Node.IsExpanded ? "-" : "+";
        using (SolidBrush showExpandIndicatorBrush = new(SystemColors.ControlDarkDark))
        {
          // The +/- sign is drawn one indent to the left of the node text, where the native
          // expander would sit.
          e.Graphics.DrawString(expandIndicator, Font, showExpandIndicatorBrush, e.Node.Bounds.X - Indent, e.Node.Bounds.Y);
        }
      }

      if (!string.IsNullOrEmpty(nodeDetails.ElementTag))
      {
        // Light colours are used only when the node is highlighted and the control has focus, so
        // they contrast with SystemBrushes.Highlight; the unfocused grey background keeps the
        // normal colours.
        DrawElement(e.Graphics, nodeDetails.ElementTag, ref availableRect, ((e.State & TreeNodeStates.Focused) != 0 && Focused) ? highlightTagColor : tagColor);
      }
      foreach (var attribute in nodeDetails.Attributes)
      {
        DrawElement(e.Graphics, attribute, ref availableRect, ((e.State & TreeNodeStates.Focused) != 0 && Focused) ? highlightAttributeColor : attributeColor);
      }
      if (!string.IsNullOrEmpty(nodeDetails.Content))
      {
        DrawElement(e.Graphics, nodeDetails.Content, ref availableRect, ((e.State & TreeNodeStates.Focused) != 0 && Focused) ? highlightContentColor : contentColor);
      }
    }

    private void DrawElement(Graphics g, string element, ref RectangleF availableRect, Color foreColor)
    {
      // This must be measured with the same format used to draw it, or availableRect would drift
      // away from the drawn text.
      var textSize = g.MeasureString(element, Font, int.MaxValue, format);
      // Create a brush with which to draw the text.
      using (SolidBrush textBrush = new(foreColor))
      {
        // Draw the text.
        g.DrawString(element, Font, textBrush, availableRect.X, availableRect.Y, format);
      }
      // Remove the area from the available drawing area.
      availableRect.X += textSize.Width;
      availableRect.Width -= textSize.Width;
    }

    private float MeasureCustomNode(Graphics g, XmlTreeNodeDetails details)
    {
      var result = 0f;
      if (!string.IsNullOrEmpty(details.ElementTag))
      {
        result += MeasureElement(g, details.ElementTag);
      }
      // The sum of the parts must match the order and measuring used in DrawCustomNode so that the
      // highlight width fits the drawn text.
      result += details.Attributes.Sum(attr => MeasureElement(g, attr));
      if (!string.IsNullOrEmpty(details.Content))
      {
        result += MeasureElement(g, details.Content);
      }
      details.WidthIsDirty = false;
      return result;
    }

    private float MeasureElement(Graphics g, string element)
    {
      // Measure the width of the text.
      return g.MeasureString(element, Font, int.MaxValue, format).Width;
    }

    /// <summary>
    /// Builds the states passed to DrawCustomNode; only Focused decides whether the highlight is
    /// painted. While a mouse button is held, the selection shown follows the native
    /// drop-highlight, so the old selection is not drawn as highlighted at the same time as the
    /// pressed node.
    /// </summary>
    private TreeNodeStates GetNodeStates(TreeNode node)
    {
      TreeNodeStates retState = 0; // Node is off state
      // Special case is when we are trying to drag
      if (mouseDownNode == null)
      {
        // Node is selected and TreeView has focus
        if (node.IsSelected)
          retState = TreeNodeStates.Focused | TreeNodeStates.Selected;
      }
      else
      {
        // A node other than the pressed one keeps its highlight only while the pressed node has
        // not yet taken the drop-highlight.
        if (node != mouseDownNode)
        {
          // Node is selected and TreeView has focus (mouse down hasn't deselected node)
          if (!IsDropHighlighted(mouseDownNode) && node.IsSelected)
            retState = TreeNodeStates.Focused | TreeNodeStates.Selected;
        }
        else
        {
          // Node is selected (and this is the mouse node) and TreeView has focus
          if (IsDropHighlighted(node))
            retState = TreeNodeStates.Focused;
        }
      }
      return retState;
    }

    private bool IsDropHighlighted(TreeNode node)
    {
      NativeMethods.TV_ITEM item = new()
      {
        hItem = node.Handle,
        mask = NativeMethods.TVIF_HANDLE | NativeMethods.TVIF_STATE,
        stateMask = NativeMethods.TVIS_DROPHILITED
      };
      // TVM_GETITEMW fills only the fields named in mask; with TVIF_STATE and stateMask set to
      // TVIS_DROPHILITED, item.state reports just that bit for hItem.
      UnsafeNativeMethods.SendMessage(new HandleRef(this, Handle), NativeMethods.TVM_GETITEMW, 0, ref item);
      return (item.state & NativeMethods.TVIS_DROPHILITED) != 0;
    }
  }

  // Classes below used in implementing custom TreeView item
  // DANGER: Using these classes can lead to security breaches if not used correctly

  [SuppressUnmanagedCodeSecurity]
  internal class UnsafeNativeMethods
  {
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    public static extern IntPtr SendMessage(HandleRef hWnd, int msg, int wParam, ref NativeMethods.TV_ITEM lParam);
  }

  internal static class NativeMethods
  {
    /// <summary>
    /// Only TVM_GETITEMW is sent, and the struct is marshalled with CharSet.Auto, so on Windows NT
    /// the text fields are UTF-16 and match the W message.
    /// </summary>
    public const int TVM_GETITEMA = 0x110C;
    public const int TVM_GETITEMW = 0x113E;
    public const int TVIS_SELECTED = 0x2;
    public const int TVIS_DROPHILITED = 0x8;
    public const int TVIF_STATE = 0x8;
    public const int TVIF_HANDLE = 0x10;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct TV_ITEM
    {
      public int mask;
      public IntPtr hItem;
      public int state;
      public int stateMask;
      public IntPtr pszText;
      public int cchTextMax;
      public int iImage;
      public int iSelectedImage;
      public int cChildren;
      public IntPtr lParam;
    }
  }
}
