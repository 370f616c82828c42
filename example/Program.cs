using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Galravo.XmlToolsLibrary.Example
{
  // The host's part: a Form holding an XmlTreeView that shows the XML file named on the command
  // line, with a button to load the file again and one to clear the view.
  internal class ExampleForm : Form
  {
    private readonly string fileName;
    private readonly XmlTreeView xmlTreeView = new XmlTreeView();

    public ExampleForm(string fileName)
    {
      this.fileName = fileName;
      Text = "XmlTreeView - " + fileName;
      Size = new Size(500, 400);
      xmlTreeView.Dock = DockStyle.Fill;
      Button reloadButton = new Button { Text = "Reload" };
      reloadButton.Click += (sender, e) => LoadFile();
      Button clearButton = new Button { Text = "Clear" };
      clearButton.Click += (sender, e) => xmlTreeView.Clear();
      FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
      buttonPanel.Controls.AddRange(new Control[] { reloadButton, clearButton });
      Controls.Add(xmlTreeView);
      Controls.Add(buttonPanel);
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      LoadFile();
    }

    private void LoadFile()
    {
      xmlTreeView.LoadXml(File.ReadAllText(fileName));
    }

    [STAThread]
    private static int Main(string[] args)
    {
      if (args.Length != 1)
      {
        Console.Error.WriteLine("Usage: mono XmlTreeViewExample.exe FILE.xml");
        return 1;
      }
      Application.Run(new ExampleForm(args[0]));
      return 0;
    }
  }
}
