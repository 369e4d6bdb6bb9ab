/*
 * Two Revit external-event handlers, each running one project action on the active UI document and
 * reporting the result in a dialog. Each Execute gets the active UI document, calls its action,
 * then shows success. Any exception, including having no document, is caught and shown as an error
 * dialog instead of leaving Execute.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ZalnoFen.Ui
{
    /// <summary>
    /// Обработчики ExternalEvent: настройка проекта и пересборка ведомости в активном документе.
    /// </summary>
    internal class SetupProjectEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                var doc = app?.ActiveUIDocument;
                // A null app also ends here through the null-conditional; throwing sends this case
                // into the catch's error dialog.
                if (doc == null) throw new InvalidOperationException("Нет активного документа.");
                SetupWellSpecCmd.Run(doc);
                TaskDialog.Show("ZalnoFen", "Проект настроен: параметры VK_* привязаны, вид создан/проверен.");
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the user; the exception type and stack trace
                // are not shown.
                TaskDialog.Show("ZalnoFen", "Ошибка настройки: " + ex.Message);
            }
        }
        public string GetName() => "ZalnoFen.SetupProjectEvent";
    }

    internal class RefreshSpecEventHandler : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            try
            {
                var doc = app?.ActiveUIDocument;
                if (doc == null) throw new InvalidOperationException("Нет активного документа.");
                // The success dialog appears only if Refresh returns without throwing.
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
