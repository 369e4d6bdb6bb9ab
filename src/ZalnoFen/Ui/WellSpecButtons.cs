/*
 * Adds a two-button panel to the top-right corner of a Windows Forms window and routes the clicks
 * into Revit through ExternalEvent, which runs the handlers in Revit's API context. InjectTo
 * builds the panel once per form and creates one pair of events per form. The pair is kept in a
 * static map keyed by the form's window handle. Clicks raise the pair, the nested handlers then
 * run setup or refresh on the active document and report the outcome in a dialog, and closing the
 * form disposes the pair.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.UI;

namespace ZalnoFen.Ui
{
    /// <summary>
    /// Левая кнопка «Настроить» + правая «Пересобрать таблицу» в правом верхнем углу
    /// формы плавающей панели. Обработчики ExternalEvent — вложенные классы.
    /// </summary>
    public static class WellSpecButtons
    {
        /// <summary>
        /// An entry lives from InjectTo until that form's FormClosed.
        /// </summary>
        private static readonly Dictionary<nint, EventsBundle> _events = new();

        private class EventsBundle
        {
            public ExternalEvent SetupEvent;
            public ExternalEvent RefreshEvent;
        }

        public static void InjectTo(Form form)
        {
            if (form == null || form.IsDisposed) return;
            // The panel is found by its fixed name, so a repeated call on the same form adds no
            // second panel or event pair.
            if (FindPanel(form) != null) return;

            var bundle = new EventsBundle
            {
                SetupEvent = ExternalEvent.Create(new SetupProjectEventHandler()),
                RefreshEvent = ExternalEvent.Create(new RefreshSpecEventHandler()),
            };
            _events[form.Handle] = bundle;

            var panel = new Panel
            {
                Name = "VK_WellButtonsPanel",
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };

            var btnSetup = new Button { Text = "Настроить", AutoSize = true };
            var btnRefresh = new Button { Text = "Пересобрать таблицу", AutoSize = true };

            btnSetup.Size = btnSetup.PreferredSize;
            btnRefresh.Size = btnRefresh.PreferredSize;

            const int margin = 8;
            // There are three margins: right of the refresh button, between the buttons, and left
            // of the setup button. Example: widths 75 and 130 give a panel 229 wide; refresh then
            // sits at x = 229 - 130 - 8 = 91 and setup at 91 - 75 - 8 = 8.
            int totalWidth = btnSetup.Width + btnRefresh.Width + margin * 3;
            int totalHeight = Math.Max(btnSetup.Height, btnRefresh.Height) + 8;
            panel.Size = new Size(totalWidth, totalHeight);

            btnRefresh.Location = new Point(panel.Width - btnRefresh.Width - margin,
                                            (panel.Height - btnRefresh.Height) / 2);
            btnSetup.Location = new Point(btnRefresh.Left - btnSetup.Width - margin,
                                          (panel.Height - btnSetup.Height) / 2);

            panel.Controls.Add(btnSetup);
            panel.Controls.Add(btnRefresh);
            // The panel sits 8 pixels from the top and right of the client area; the Resize
            // handler recomputes the same position.
            panel.Location = new Point(form.ClientSize.Width - panel.Width - margin, margin);

            form.Controls.Add(panel);
            panel.BringToFront();

            form.Resize += (_, _) =>
            {
                var p = FindPanel(form);
                if (p == null) return;
                p.Location = new Point(form.ClientSize.Width - p.Width - margin, margin);
            };

            // The pair is looked up by handle at click time, giving the events stored for this
            // form.
            btnSetup.Click += (_, _) => _events[form.Handle].SetupEvent.Raise();
            btnRefresh.Click += (_, _) => _events[form.Handle].RefreshEvent.Raise();

            form.FormClosed += (_, _) =>
            {
                // Both events are released and the handle's entry is removed, so the map holds
                // only forms that are still open.
                if (_events.TryGetValue(form.Handle, out var b)) { b.SetupEvent.Dispose(); b.RefreshEvent.Dispose(); _events.Remove(form.Handle); }
            };
        }

        private static Panel FindPanel(Form f)
        {
            foreach (Control c in f.Controls)
                if (c is Panel p && p.Name == "VK_WellButtonsPanel") return p;
            return null;
        }

        // ================== ExternalEvent handlers ==================

        private class SetupProjectEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// Revit calls this after SetupEvent is raised; any error, including no active
            /// document, is shown in a dialog instead of propagating.
            /// </summary>
            public void Execute(UIApplication app)
            {
                try
                {
                    var doc = app?.ActiveUIDocument;
                    if (doc == null) throw new InvalidOperationException("Нет активного документа.");
                    SetupWellSpecCmd.Run(doc);
                    TaskDialog.Show("ZalnoFen", "Проект настроен: параметры VK_* привязаны, вид «Ведомость ЖБИ колодцев» готов.");
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("ZalnoFen", "Ошибка настройки: " + ex.Message);
                }
            }
            public string GetName() => "ZalnoFen.SetupProjectEvent";
        }

        private class RefreshSpecEventHandler : IExternalEventHandler
        {
            /// <summary>
            /// This mirrors the setup handler but rebuilds the schedule through WellSpecRefresher.
            /// </summary>
            public void Execute(UIApplication app)
            {
                try
                {
                    var doc = app?.ActiveUIDocument;
                    if (doc == null) throw new InvalidOperationException("Нет активного документа.");
                    WellSpecRefresher.Refresh(doc);
                    TaskDialog.Show("ZalnoFen", "Ведомость пересобрана.");
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("ZalnoFen", "Ошибка пересборки: " + ex.Message);
                }
            }
            public string GetName() => "ZalnoFen.RefreshSpecEvent";
        }
    }
}
