/*
 * Builds one window whose canvas shows each Liquid control at fixed coordinates, and wires the
 * controls' events to Log, which writes each event as a new top line of a shared text block. The
 * list binding and the tree's root nodes are supplied from the window's Loaded handler, and the
 * application loop then runs until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Example
{
    public class Fruit
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class Program
    {
        private static readonly TextBlock _log = new TextBlock();

        /// <summary>
        /// WPF requires its UI thread to run in a single-threaded apartment, so Main carries this
        /// attribute.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Canvas canvas = new Canvas();
            Window window = new Window { Title = "Liquid", Width = 720, Height = 520, Content = canvas };

            // CheckBox and two Radios in one group.
            Liquid.CheckBox checkBox = new Liquid.CheckBox { Label = "Send me news" };
            checkBox.Click += (sender, e) => Log("CheckBox Click");
            Place(canvas, checkBox, 10, 10);

            Liquid.Radio small = new Liquid.Radio { Label = "Small", GroupName = "Size", IsChecked = true };
            Liquid.Radio large = new Liquid.Radio { Label = "Large", GroupName = "Size" };
            small.Clicked += (sender, e) => Log("Radio Clicked: Small");
            large.Clicked += (sender, e) => Log("Radio Clicked: Large");
            Place(canvas, small, 10, 35);
            Place(canvas, large, 80, 35);

            // TextBox and TextArea.
            Liquid.TextBox textBox = new Liquid.TextBox { Width = 200, Text = "Type here" };
            // The handler reads textBox.Text when the event fires, so the log shows the text at
            // that moment, not the initial "Type here".
            textBox.Clicked += (sender, e) => Log("TextBox Clicked: " + textBox.Text);
            Place(canvas, textBox, 10, 60);

            Liquid.TextArea textArea = new Liquid.TextArea { Width = 200, Height = 120, Text = "A longer text that wraps at the width of the area.\nA second line." };
            Place(canvas, textArea, 10, 95);

            // ListBox bound to a list of objects.
            Liquid.ListBox listBox = new Liquid.ListBox { Width = 160, Height = 100, DataKeyField = "Code", DataTextField = "Name" };
            // DataKeyField and DataTextField name the Code and Name properties of Fruit; the list
            // is only assigned here and is bound later, in the Loaded handler.
            listBox.DataSource = new List<Fruit>
            {
                new Fruit { Code = "A", Name = "Apple" },
                new Fruit { Code = "B", Name = "Banana" },
                new Fruit { Code = "C", Name = "Cherry" },
                new Fruit { Code = "D", Name = "Date" },
                new Fruit { Code = "E", Name = "Elderberry" },
                new Fruit { Code = "F", Name = "Fig" }
            };
            listBox.ItemSelected += (sender, e) => Log("ListBox ItemSelected: " + listBox.SelectedKey + " " + listBox.SelectedValue);
            Place(canvas, listBox, 230, 10);

            // DropDownList with a few items.
            Liquid.DropDownList dropDown = new Liquid.DropDownList { Width = 160, DefaultText = "Pick a colour" };
            dropDown.Items.Add(new Liquid.ListItem("red", "Red"));
            dropDown.Items.Add(new Liquid.ListItem("green", "Green"));
            dropDown.Items.Add(new Liquid.ListItem("blue", "Blue"));
            dropDown.DropDownClicked += (sender, e) => Log("DropDownList DropDownClicked: " + dropDown.Expanded);
            dropDown.ItemSelected += (sender, e) => Log("DropDownList ItemSelected: " + dropDown.SelectedValue);
            Place(canvas, dropDown, 230, 120);
            // A z-index of 1 draws the drop-down above siblings left at the default 0, whatever
            // their order in the canvas.
            Panel.SetZIndex(dropDown, 1);

            // Tree whose nodes are filled on demand.
            Liquid.Tree tree = new Liquid.Tree { Width = 200, Height = 200, EnableCheckboxes = true, EnableDragAndDrop = true };
            // One handler serves two cases: when the sender is the tree, it adds the two root
            // nodes; otherwise the sender is a node whose children are to be filled in.
            tree.Populate += (sender, e) =>
            {
                if (sender is Liquid.Tree)
                {
                    tree.Nodes.Add(new Liquid.Node("docs", "Documents", true));
                    tree.Nodes.Add(new Liquid.Node("music", "Music", true));
                }
                else
                {
                    // Each node filled here gets three children; for e.ID "docs" and title
                    // "Documents" they are "docs/1" to "docs/3", titled "Documents 1" to
                    // "Documents 3", and they are marked as having children only when the filled
                    // node has no parent node.
                    Liquid.Node node = (Liquid.Node)sender;
                    for (int i = 1; i <= 3; i++)
                        node.Nodes.Add(new Liquid.Node(e.ID + "/" + i, node.Title + " " + i, node.ParentNode == null));
                }
            };
            tree.NodeClick += (sender, e) => Log("Tree NodeClick: " + e.ID);
            tree.NodeCheckChanged += (sender, e) => Log("Tree NodeCheckChanged: " + e.ID);
            tree.Drop += (sender, e) => Log("Tree Drop: " + e.Source.ID + " on " + e.Target.ID);
            Place(canvas, tree, 410, 10);

            // Calendar.
            Liquid.Calendar calendar = new Liquid.Calendar();
            calendar.Clicked += (sender, e) => Log("Calendar Clicked: " + calendar.Selected.ToShortDateString());
            Place(canvas, calendar, 410, 230);

            // Event log.
            Place(canvas, _log, 10, 250);

            // Binding and root building wait for Loaded, when the window and its controls have
            // been loaded.
            window.Loaded += (sender, e) =>
            {
                listBox.DataBind();
                tree.BuildRoot();
            };

            // Run shows the window and blocks until it closes.
            new Application().Run(window);
        }

        /// <summary>
        /// Sets the attached Left and Top before adding, so each element appears at its given
        /// position.
        /// </summary>
        private static void Place(Canvas canvas, UIElement element, double left, double top)
        {
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            canvas.Children.Add(element);
        }

        private static void Log(string line)
        {
            // Prepending keeps the newest event on the first line.
            _log.Text = line + "\n" + _log.Text;
        }
    }
}
