// Stand-in for Autodesk Revit's API (RevitAPIUI.dll): TaskDialog and its enums. See stubs/Revit/README.md.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Console imitation of Revit's task dialog, where a typed number picks a numbered command
    /// link.
    /// </summary>
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    /// <summary>
    /// Печатается в консоль. Ссылки-команды печатаются с номерами, выбранный номер читается
    /// из стандартного ввода; пустая строка (и любой другой ответ) — Cancel.
    /// </summary>
    public partial class TaskDialog
    {
        private readonly string _title;
        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> _links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();

        public TaskDialog(string title) { _title = title; }

        public string MainInstruction { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent)
            => _links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, mainContent));

        public TaskDialogResult Show()
        {
            Console.WriteLine("[TaskDialog] " + _title + ": " + MainInstruction);
            // CommonButtons is ignored, so without links this returns Close at once, unlike Revit,
            // which shows those buttons.
            if (_links.Count == 0) return TaskDialogResult.Close;
            for (int i = 0; i < _links.Count; i++)
                Console.WriteLine("#" + (i + 1) + " " + _links[i].Value);
            int.TryParse(Console.ReadLine(), out int n);
            return n >= 1 && n <= _links.Count ? (TaskDialogResult)(int)_links[n - 1].Key : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }
}
