/*
 * Builds a tree of rows from an XML string. LoadXml parses the text, replaces the tree's contents
 * and makes the root row. AddNode then walks the children recursively, giving each non-text node
 * its own row and folding text nodes into their parent's row. Every row's Tag holds an
 * XmlTreeNodeDetails that keeps the tag, attribute strings and text separately, so XmlTreeViewBase
 * can paint each part in its own colour. Widths are only marked dirty here and are measured at
 * paint time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Galravo.XmlToolsLibrary
{
  public class XmlTreeView : UserControl
  {
    private IContainer components = null;
    private XmlTreeViewBase treeViewBase;

    public XmlTreeView()
    {
      InitializeComponent();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      treeViewBase = new XmlTreeViewBase();
      SuspendLayout();
      treeViewBase.Dock = DockStyle.Fill;
      treeViewBase.Location = new Point(0, 0);
      treeViewBase.Name = "treeViewBase";
      treeViewBase.Size = new Size(150, 150);
      treeViewBase.TabIndex = 0;
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(treeViewBase);
      Name = "XmlTreeView";
      ResumeLayout(false);
    }

    /// <summary>
    /// EndUpdate runs in the finally block, so redrawing resumes even when parsing fails. The
    /// existing rows are cleared only after a successful parse, so malformed or empty input shows a
    /// message box and leaves the previous tree in place.
    /// </summary>
    public void LoadXml(string xmlString)
    {
      treeViewBase.BeginUpdate();
      try
      {
        XmlDocument xmlDocument = new XmlDocument();
        // A null resolver keeps the document from fetching external DTDs or entities while
        // loading.
        xmlDocument.XmlResolver = null;
        xmlDocument.LoadXml(xmlString);
        treeViewBase.Nodes.Clear();
        if (xmlDocument.DocumentElement != null)
        {
          TreeNode tn = new TreeNode();
          XmlTreeNodeDetails tnd = new XmlTreeNodeDetails();
          tn.Tag = tnd;
          StringBuilder tnt = new StringBuilder();
          tnt.Append(xmlDocument.DocumentElement.Name);
          // The root's ElementTag is the bare name, while child rows store the name with a
          // trailing colon.
          tnd.ElementTag = xmlDocument.DocumentElement.Name;
          AppendAttributes(xmlDocument.DocumentElement, ref tnt, ref tnd);
          UpdateNodeWidth(tnd);
          tn.Text = tnt.ToString();
          treeViewBase.Nodes.Add(tn);
          AddNode(xmlDocument.DocumentElement, ref tn);
          treeViewBase.ExpandAll();
          tn.EnsureVisible();
        }
      }
      catch (XmlException xmlEx)
      {
        MessageBox.Show(xmlEx.Message);
      }
      catch (Exception genEx)
      {
        MessageBox.Show(genEx.Message);
      }
      finally
      {
        treeViewBase.EndUpdate();
        treeViewBase.Refresh();
      }
    }

    public void Clear()
    {
      if (treeViewBase != null)
      {
        treeViewBase.SuspendLayout();
        treeViewBase.Nodes.Clear();
        treeViewBase.ResumeLayout();
      }
    }

    private static void UpdateNodeWidth(XmlTreeNodeDetails details)
    {
      // Only measure the text the next OnDrawNode event and not now, as
      // the Graphics and its metrics aren't available yet.
      details.WidthIsDirty = true;
    }

    /// <summary>
    /// Any non-text child gets a row named by XmlNode.Name, so a comment appears as "#comment:" and
    /// a CDATA section as "#cdata-section:". Their values are not added to the row.
    /// </summary>
    private void AddNode(XmlNode parentXmlNode, ref TreeNode parentTreeNode)
    {
      if (parentXmlNode.HasChildNodes)
      {
        foreach (XmlNode xmlNode in parentXmlNode.ChildNodes)
        {
          // Text children are not given their own row. They are appended to the parent row and
          // to its Content. If there are several text parts, the row text and Content both
          // collect all of them, in order.
          if (xmlNode.NodeType == XmlNodeType.Text)
          {
            if (parentTreeNode.Tag is XmlTreeNodeDetails nodeDetails)
            {
              // For <a>hi</a>, the row text becomes "a: hi" and Content becomes " hi". The leading
              // space separates the text from the tag when it is drawn.
              var textContent = " " + xmlNode.InnerText;
              parentTreeNode.Text = parentTreeNode.Text + textContent;
              nodeDetails.Content += textContent;
              UpdateNodeWidth(nodeDetails);
            }
          }
          else
          {
            TreeNode tn = new TreeNode();
            XmlTreeNodeDetails tnd = new XmlTreeNodeDetails();
            tn.Tag = tnd;
            StringBuilder tnt = new StringBuilder();
            // ElementTag is captured before the attributes are appended, so it holds only the name
            // and colon.
            tnt.Append(xmlNode.Name + ":");
            tnd.ElementTag = tnt.ToString();
            UpdateNodeWidth(tnd);

            AppendAttributes(xmlNode, ref tnt, ref tnd);

            tn.Text = tnt.ToString();
            parentTreeNode.Nodes.Add(tn);

            AddNode(xmlNode, ref tn);
          }
        }
      }
    }

    /// <summary>
    /// Each attribute becomes " [name = value]" in document order, so id="7" adds " [id = 7]". The
    /// string is added both to the details list and to the row text, keeping the two in step.
    /// Neither ref argument is reassigned.
    /// </summary>
    private void AppendAttributes(XmlNode xmlNode, ref StringBuilder treeNodeText, ref XmlTreeNodeDetails details)
    {
      if (xmlNode == null)
        throw new ArgumentNullException("xmlNode");
      if (treeNodeText == null)
        throw new ArgumentNullException("treeNodeText");
      if (details == null)
        throw new ArgumentNullException("details");

      // Attributes is null for nodes that are not elements, such as comments, so those rows get
      // none.
      if (xmlNode.Attributes != null)
      {
        foreach (XmlAttribute xmlAttribute in xmlNode.Attributes)
        {
          var attributeTag = " [" + xmlAttribute.Name + " = " + xmlAttribute.InnerText + "]";
          details.Attributes.Add(attributeTag);
          // This shows the attribute name and value as a single long text string
          treeNodeText.Append(attributeTag);
          UpdateNodeWidth(details);
        }
      }
    }
  }

  /// <summary>
  /// Holds the separately coloured parts of one row. Width is a cached pixel width that is trusted
  /// only while WidthIsDirty is false.
  /// </summary>
  internal class XmlTreeNodeDetails
  {
    private readonly List<string> attributes = new List<string>();
    private string elementTag = null;
    private string content = null;
    private int width = 0;
    /// <summary>
    /// Starts true so that each new row is measured the first time it is drawn.
    /// </summary>
    private bool widthIsDirty = true;

    public string ElementTag
    {
      get { return elementTag; }
      set { elementTag = value; }
    }

    public List<string> Attributes
    {
      get { return attributes; }
    }

    public string Content
    {
      get { return content; }
      set { content = value; }
    }

    public int Width
    {
      get { return width; }
      set { width = value; }
    }

    public bool WidthIsDirty
    {
      get { return widthIsDirty; }
      set { widthIsDirty = value; }
    }
  }
}
