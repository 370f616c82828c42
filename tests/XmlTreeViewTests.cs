using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace Galravo.XmlToolsLibrary.Tests
{
  // Each test hosts an XmlTreeView in a shown Form, as a program does, and reads the rows from
  // the TreeView inside it and the colours from what that TreeView paints.
  public class XmlTreeViewTests : IDisposable
  {
    private const int WM_LBUTTONDOWN = 0x201;
    private const int WM_LBUTTONUP = 0x202;

    private readonly Form form = new Form { Size = new Size(500, 300) };
    private readonly TextBox otherControl = new TextBox { Dock = DockStyle.Top };
    private readonly XmlTreeView view = new XmlTreeView { Dock = DockStyle.Fill };
    private readonly TreeView tree;

    public XmlTreeViewTests()
    {
      form.Controls.Add(view);
      form.Controls.Add(otherControl);
      form.Show();
      tree = (TreeView)view.Controls[0];
    }

    public void Dispose()
    {
      form.Dispose();
    }

    [Fact]
    public void LoadXml_ShowsElementsAttributesTextAndOtherNodesAsAnExpandedTree()
    {
      view.LoadXml("<library name=\"home\"><!--shelf--><book id=\"7\" lang=\"en\">Dune</book>"
        + "<note><![CDATA[x]]></note><p>Hello <b>bold</b> world</p></library>");

      TreeNode root = Assert.Single(tree.Nodes.Cast<TreeNode>());
      Assert.Equal("library [name = home]", root.Text);
      Assert.Equal(new[] { "#comment:", "book: [id = 7] [lang = en] Dune", "note:", "p: Hello   world" },
        root.Nodes.Cast<TreeNode>().Select(node => node.Text));
      Assert.Equal("#cdata-section:", root.Nodes[2].Nodes[0].Text);
      Assert.Equal("b: bold", root.Nodes[3].Nodes[0].Text);
      Assert.All(new[] { root, root.Nodes[2], root.Nodes[3] }, node => Assert.True(node.IsExpanded));
      Assert.Same(root, tree.TopNode);

      // Every text part of a row is painted, up to the end of the row's text.
      TreeNode p = root.Nodes[3];
      using (Bitmap bitmap = PaintTree())
        Assert.InRange(ColumnsOf(bitmap, p, argb => argb != Color.White.ToArgb()).Max(), p.Bounds.Right - 10, p.Bounds.Right);
    }

    [Fact]
    public void LoadXml_MalformedInputShowsTheParserMessageAndKeepsTheTree()
    {
      view.LoadXml("<book id=\"7\">Dune</book>");
      string malformed = "<book><title>";
      string parserMessage = Assert.Throws<XmlException>(() => new XmlDocument().LoadXml(malformed)).Message;

      string shownMessage = null;
      using (var timer = new Timer { Interval = 100 })
      {
        // Closes the message box that LoadXml shows, as a person would press OK.
        timer.Tick += (sender, e) =>
        {
          Form messageBox = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open != form);
          if (messageBox != null)
          {
            timer.Stop();
            messageBox.Close();
            // Mono's message box keeps its text in this field.
            shownMessage = messageBox.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(messageBox) as string;
          }
        };
        timer.Start();
        view.LoadXml(malformed);
      }

      Assert.Equal(parserMessage, shownMessage);
      Assert.Equal("book [id = 7] Dune", Assert.Single(tree.Nodes.Cast<TreeNode>()).Text);
    }

    [Fact]
    public void Clear_EmptiesTheView()
    {
      view.LoadXml("<book id=\"7\">Dune</book>");

      view.Clear();

      Assert.Empty(tree.Nodes);
      using (Bitmap bitmap = PaintTree())
        Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(30, 8).ToArgb());
    }

    [Fact]
    public void OnPaint_ColoursTheRowsAndHighlightsTheSelectedRowOfTheFocusedControl()
    {
      TreeNode book = ShowBookWithTheRootSelected();
      TreeNode title = book.Nodes[0];

      using (Bitmap bitmap = PaintTree())
      {
        AssertPaintedInOrder(bitmap, book, Color.Cyan, Color.LightSalmon, Color.LawnGreen);
        // The bar starts 2 px before the text and ends 2 px after it; the rest is background.
        List<int> bar = ColumnsOf(bitmap, book, SystemColors.Highlight);
        Assert.Equal(book.Bounds.Left - 2, bar.Min());
        Assert.Equal(bar.Max() - bar.Min() + 1, bar.Count);
        Assert.InRange(bar.Max() + 1 - MeasuredRight(bitmap, book), 0.5f, 2.5f);
        Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(bar.Max() + 1, book.Bounds.Top).ToArgb());

        AssertPaintedInOrder(bitmap, title, Color.Blue, Color.Green);
        Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(title.Bounds.Left - 1, title.Bounds.Top).ToArgb());
        Assert.Empty(ColumnsOf(bitmap, title, SystemColors.Highlight));
        // "-" stands one indent left of an expanded row's text, and a row without children has none.
        Assert.InRange(ExpanderRows(bitmap, book), 1, 2);
        Assert.Equal(0, ExpanderRows(bitmap, title));
      }
    }

    [Fact]
    public void OnPaint_UsesTheInactiveBarAndNormalColoursUnfocusedAndPlusForACollapsedRow()
    {
      TreeNode book = ShowBookWithTheRootSelected();
      using (Bitmap expanded = PaintTree())
      {
        otherControl.Focus();
        book.Collapse();

        using (Bitmap bitmap = PaintTree())
        {
          AssertPaintedInOrder(bitmap, book, Color.Blue, Color.Red, Color.Green);
          Assert.NotEmpty(ColumnsOf(bitmap, book, SystemColors.InactiveCaption));
          Assert.Empty(ColumnsOf(bitmap, book, SystemColors.Highlight));
          // "+" has a vertical stroke that "-" lacks.
          Assert.True(ExpanderRows(bitmap, book) > ExpanderRows(expanded, book) + 2);
        }
      }
    }

    [Fact]
    public void CtrlC_CopiesTheSelectedRowTextAndNothingWithoutASelection()
    {
      tree.SelectedNode = ShowBookWithTheRootSelected().Nodes[0];
      Clipboard.SetText("before");

      KeyUp(Keys.C);
      Assert.Equal("before", Clipboard.GetText());
      KeyUp(Keys.Control | Keys.C);
      Assert.Equal("title: Emma", Clipboard.GetText());

      tree.SelectedNode = null;
      Clipboard.SetText("before");
      KeyUp(Keys.Control | Keys.C);
      Assert.Equal("before", Clipboard.GetText());
    }

    [Fact]
    public void MousePress_KeepsTheOldHighlightUntilTheButtonIsReleased()
    {
      TreeNode book = ShowBookWithTheRootSelected();
      TreeNode title = book.Nodes[0];
      Point pressed = new Point(title.Bounds.Left + 5, title.Bounds.Top + 5);

      SendMouse(WM_LBUTTONDOWN, pressed);
      using (Bitmap bitmap = PaintTree())
      {
        Assert.NotEmpty(ColumnsOf(bitmap, book, SystemColors.Highlight));
        Assert.Empty(ColumnsOf(bitmap, title, SystemColors.Highlight));
      }

      SendMouse(WM_LBUTTONUP, pressed);
      Assert.Same(title, tree.SelectedNode);
      using (Bitmap bitmap = PaintTree())
      {
        Assert.Empty(ColumnsOf(bitmap, book, SystemColors.Highlight));
        Assert.NotEmpty(ColumnsOf(bitmap, title, SystemColors.Highlight));
      }
    }

    // Shows a book with one child row and selects its root row in the focused tree.
    private TreeNode ShowBookWithTheRootSelected()
    {
      view.LoadXml("<book lang=\"en\">Dune<title>Emma</title></book>");
      tree.SelectedNode = tree.Nodes[0];
      tree.Focus();
      return tree.Nodes[0];
    }

    // A key released in the tree, delivered as WinForms delivers it to the control.
    private void KeyUp(Keys keyData)
    {
      typeof(Control).GetMethod("OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { new KeyEventArgs(keyData) });
    }

    // A mouse message sent through the tree's own window procedure, as a click arrives.
    private void SendMouse(int msg, Point location)
    {
      Message message = Message.Create(tree.Handle, msg, (IntPtr)(msg == WM_LBUTTONDOWN ? 1 : 0), (IntPtr)((location.Y << 16) | location.X));
      typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tree, new object[] { message });
    }

    private void AssertPaintedInOrder(Bitmap bitmap, TreeNode node, params Color[] colors)
    {
      List<int> starts = colors.Select(color => ColumnsOf(bitmap, node, color).DefaultIfEmpty(-1).Min()).ToList();
      Assert.DoesNotContain(-1, starts);
      Assert.Equal(starts.OrderBy(x => x), starts);
    }

    // Where the row's text ends, measured as the tree measures it.
    private float MeasuredRight(Bitmap bitmap, TreeNode node)
    {
      using (Graphics graphics = Graphics.FromImage(bitmap))
      using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
      {
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        return node.Bounds.Left + graphics.MeasureString(node.Text, tree.Font, int.MaxValue, format).Width;
      }
    }

    private Bitmap PaintTree()
    {
      Bitmap bitmap = new Bitmap(tree.Width, tree.Height);
      tree.DrawToBitmap(bitmap, new Rectangle(Point.Empty, tree.Size));
      return bitmap;
    }

    // The rows of the node that hold a painted pixel one indent left of its text, where the
    // expander stands.
    private int ExpanderRows(Bitmap bitmap, TreeNode node)
    {
      return Enumerable.Range(node.Bounds.Top, node.Bounds.Height).Count(y =>
        Enumerable.Range(node.Bounds.Left - tree.Indent, tree.Indent - 2).Any(x => bitmap.GetPixel(x, y).ToArgb() != Color.White.ToArgb()));
    }

    // The x of each column in which some pixel of the node's row has exactly this colour.
    private static List<int> ColumnsOf(Bitmap bitmap, TreeNode node, Color color)
    {
      return ColumnsOf(bitmap, node, argb => argb == color.ToArgb());
    }

    // The x of each column in which some pixel of the node's row matches.
    private static List<int> ColumnsOf(Bitmap bitmap, TreeNode node, Func<int, bool> match)
    {
      var columns = new List<int>();
      for (int x = 0; x < bitmap.Width; x++)
        for (int y = node.Bounds.Top; y < node.Bounds.Bottom; y++)
          if (match(bitmap.GetPixel(x, y).ToArgb()))
          {
            columns.Add(x);
            break;
          }
      return columns;
    }
  }
}
