// Пример хоста: ведёт открытые окна WinForms по строкам из Console.In (см. README.md в корне).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ZalnoFenHost
{
    /// <summary>
    /// На Application.Idle: новое верхнее окно печатается ([Form] заголовок и элементы #n),
    /// затем читаются команды: "#n=значение", "click #n";
    /// пустая строка или конец ввода закрывают окно с Cancel. MessageBox печатается и закрывается с OK.
    /// </summary>
    internal static class FormDriver
    {
        /// <summary>
        /// The form whose header and items were last printed; comparing against it prints each new
        /// window once, while later idle passes on the same window go straight to reading commands.
        /// </summary>
        static Form _shown;
        /// <summary>
        /// Printed controls in print order; a command "#n" addresses _items[n - 1], so numbers are
        /// 1-based and refer to the listing of the current form only.
        /// </summary>
        static readonly List<Control> _items = new List<Control>();

        /// <summary>
        /// Removing the handler before adding it keeps a single subscription even if Hook is called
        /// more than once.
        /// </summary>
        public static void Hook()
        {
            Application.Idle -= OnIdle;
            Application.Idle += OnIdle;
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // The most recently opened visible form in Application.OpenForms order.
            var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
            // A form whose DialogResult is already set is closing, so no input is read for it
            // again.
            if (f == null || f.DialogResult != DialogResult.None) return;

            // окно MessageBox в Mono: текст лежит в поле msgbox_text
            var msg = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            // Message boxes are printed and dismissed with OK, without changing _shown or reading
            // any input.
            if (msg != null)
            {
                Console.WriteLine("[MessageBox] " + msg.GetValue(f));
                f.DialogResult = DialogResult.OK;
                return;
            }

            if (f != _shown)
            {
                _shown = f;
                _items.Clear();
                Console.WriteLine("[Form] " + f.Text);
                Print(f.Controls);
            }

            string line;
            // Reads lines until an empty line or end of input, where ReadLine returns null; lines
            // matching neither command are ignored.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                // "click #3" clicks _items[2] and returns without closing the form; the next idle
                // pass keeps reading for the same form without reprinting it.
                var click = Regex.Match(line, @"^click #(\d+)$");
                if (click.Success)
                {
                    ((Button)_items[int.Parse(click.Groups[1].Value) - 1]).PerformClick();
                    return;
                }
                // "#2=abc" passes "abc" to Set for _items[1]; the value may be empty.
                var set = Regex.Match(line, @"^#(\d+)=(.*)$");
                if (set.Success) Set(_items[int.Parse(set.Groups[1].Value) - 1], set.Groups[2].Value);
            }
            // Setting DialogResult on a modal form closes it, so ShowDialog returns Cancel.
            f.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Depth-first walk: only labels, buttons, check and radio boxes, text boxes, combo boxes
        /// and checked list boxes are numbered; any other control is only searched for children.
        /// </summary>
        static void Print(Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                if (!(c is Label || c is ButtonBase || c is TextBoxBase || c is ComboBox || c is CheckedListBox))
                {
                    Print(c.Controls);
                    continue;
                }
                _items.Add(c);
                var head = "#" + _items.Count + " " + c.GetType().Name;
                // A plain Button reaches the last branch and prints only its caption.
                if (c is CheckBox cb) Console.WriteLine(head + " \"" + c.Text + "\" = " + (cb.Checked ? 1 : 0));
                else if (c is RadioButton rb) Console.WriteLine(head + " \"" + c.Text + "\" = " + (rb.Checked ? 1 : 0));
                else if (c is TextBoxBase) Console.WriteLine(head + " = " + c.Text);
                else if (c is CheckedListBox clb)
                {
                    Console.WriteLine(head);
                    // Items are listed indented and numbered from 1, e.g. "   2 [x] text"; Set
                    // takes these numbers.
                    for (int i = 0; i < clb.Items.Count; i++)
                        Console.WriteLine("   " + (i + 1) + (clb.GetItemChecked(i) ? " [x] " : " [ ] ") + clb.GetItemText(clb.Items[i]));
                }
                else if (c is ComboBox cmb)
                {
                    var items = cmb.Items.Cast<object>().Select(cmb.GetItemText);
                    Console.WriteLine(head + " = " + cmb.Text + " (" + string.Join("; ", items) + ")");
                }
                else Console.WriteLine(head + " \"" + c.Text + "\"");
            }
        }

        /// <summary>
        /// Interprets value by control kind; anything not matched below, such as a text box, gets
        /// the value as its Text.
        /// </summary>
        static void Set(Control c, string value)
        {
            if (c is CheckedListBox clb)
            {
                // "1, 3" checks items 1 and 3 and unchecks every other one; entries that are not
                // item numbers match nothing.
                var nums = value.Split(',').Select(s => s.Trim()).ToList();
                for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, nums.Contains((i + 1).ToString()));
            }
            else if (c is ComboBox cmb) cmb.SelectedIndex = cmb.Items.Cast<object>().ToList().FindIndex(x => cmb.GetItemText(x) == value);
            else if (c is CheckBox cb) cb.Checked = value == "1";
            else if (c is RadioButton rb) rb.Checked = value == "1";
            else c.Text = value;
        }
    }
}
