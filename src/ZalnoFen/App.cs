/*
 * Registers a Revit add-in that, on startup, builds one ribbon tab of split buttons bound to
 * command types in the executing assembly, after a license check and update checks. Command type
 * names come either from `typeof` or from `ResolveCmd`, which looks up candidate names by
 * reflection. Icons are read from embedded resources. The 32-pixel icon name is derived from the
 * 16-pixel one. A WinForms Idle handler keeps scanning open forms and injects extra buttons into
 * "Колодцы" windows once per window handle, tracked in a shared static set. `OnShutdown` unhooks
 * that handler, clears the set and calls `UpdateManager.TryRunPendingInstall`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using System.Windows.Media.Imaging;


namespace ZalnoFen
{
    /// <summary>
    /// Revit calls `OnStartup` when it loads the add-in and `OnShutdown` when it closes. All
    /// per-session state lives in the two fields below.
    /// </summary>
    public class App : IExternalApplication
    {
        /// <summary>
        /// Handles of forms that already received the injected buttons. This stops every Idle tick
        /// from injecting into the same form again. Entries are removed when the form closes, and
        /// the whole set is cleared on shutdown.
        /// </summary>
        static readonly HashSet<IntPtr> s_patchedForms = new HashSet<IntPtr>();


        // Единая вкладка
        private const string TAB = "VK Mods";
        /// <summary>
        /// Holds the exact delegate that was subscribed, so `OnShutdown` can unsubscribe it. A new
        /// lambda there would not match and would not be removed.
        /// </summary>
        private EventHandler _idleHandler;

        /// <summary>
        /// If the license check fails, the method returns `Failed` before any ribbon item exists or
        /// the Idle handler is attached.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // Лицензия: проверка (до создания кнопок)
            if (!LicenseManager.EnsureValid())
                return Result.Failed;

            UpdateManager.RunStartupChecks();

            // Создаем вкладку один раз (если по какой-то причине уже есть — не страшно)
            try { app.CreateRibbonTab(TAB); } catch { /* already exists */ }

            // Панели
            var panelPipes = GetOrCreatePanel(app, TAB, "Трубы");
            // `GetOrCreatePanel` reuses a panel with the same name on the tab, so a repeated name
            // does not create a second panel.
            var panelFormat = GetOrCreatePanel(app, TAB, "Оформление");
            var panelAupt = GetOrCreatePanel(app, TAB, "АУПТ");
            var panelWells = GetOrCreatePanel(app, TAB, "Колодцы");

            // Сборка (DLL)
            var asmPath = Assembly.GetExecutingAssembly().Location;
            var asm = Assembly.LoadFrom(asmPath);

            // Разворачиваем команды из dll в один ribbon
            var p1 = CreateSplit(panelPipes, "SB_Pipes", "Построить трубу", "ZalnoFen.icons.pipe_align_32.png", "Инструменты работы с трубами");
            // `ResolveCmd` returns null when no candidate type is found. In that case
            // `AddSplitItem` skips this button without raising an error.
            AddSplitItem(p1, asmPath, "VK_BuildPipe", "Построить трубу", "Построить трубу по выбранным точкам/направлениям.", "ZalnoFen.icons.pipe_align_16.png",
                ResolveCmd(asm, "ZalnoFen.PostroitTrubuCmd", "ZalnoFen.PostroitTrubu"));
            AddSplitItem(p1, asmPath, "VK_AlignPipe", "Выровнять трубу", "Выровнять/подрезать трубы по заданным условиям.", "ZalnoFen.icons.align_16.png",
                typeof(ZalnoFen.AlignMepCurvesCommand).FullName);
            AddSplitItem(p1, asmPath, "VK_PipeInsulate", "Изоляция труб", "Выбор труб по системе (В1 / Т3,Т4) и назначение типа изоляции.", "ZalnoFen.icons.izol_16.png",
                typeof(PipeInsulateCmd).FullName);
            AddSplitItem(p1, asmPath, "VK_BatchReplaceMEP", "Массовая замена", "Массовая замена: трубы (сталь/ПП и др.) и фитинги (отводы, тройники, крестовины, муфты). Сталь→ПП: +1 типоразмер.",
                "ZalnoFen.icons.replace_batch_16.png", typeof(ZalnoFen.ReplaceBatchMepCmd).FullName);

            var p2 = CreateSplit(panelFormat, "SB_Format", "Этажи", "ZalnoFen.icons.levels_32.png", "Инструменты оформления");
            AddSplitItem(p2, asmPath, "VK_Floors", "Этажи", "Инструменты по этажам и отметкам.", "ZalnoFen.icons.levels_16.png",
                ResolveCmd(asm, "ZalnoFen.EtazhiCmd", "ZalnoFen.Etazhi"));
            AddSplitItem(p2, asmPath, "VK_Risers", "Номера стояков", "Автонумерация стояков.", "ZalnoFen.icons.riser_16.png",
                ResolveCmd(asm, "ZalnoFen.NomeraStoyakovCmd", "ZalnoFen.NomeraStoyakov"));
            AddSplitItem(p2, asmPath, "VK_CreateSheetsFrom3DViews", "Листы из 3D видов", "Создать листы и разместить на них выбранные 3D виды.",
                "ZalnoFen.icons.viewsheet_16.png", typeof(ZalnoFen.CreateSheetsFrom3DViewsCmd).FullName);
            AddSplitItem(p2, asmPath, "VK_CreateSpecSheets", "Спецификации на листы",
    "Собрать заполненные спецификации (В1 → Т3/Т4 → В2 → В1о → Т3о/Т4о → К1 → К2 → К1о) и разложить по листам.",
    "ZalnoFen.icons.spec_sheets_16.png", typeof(ZalnoFen.CreateSpecSheetsCmd).FullName);

            var p3 = CreateSplit(panelAupt, "SB_Aupt", "АУПТ", "ZalnoFen.icons.aupt_32.png", "Автоматическая расстановка спринклеров");
            AddSplitItem(p3, asmPath, "VK_Aupt", "АУПТ", "Расстановка спринклеров по СП (автоматически).", "ZalnoFen.icons.aupt_16.png",
                typeof(AuptCmd).FullName);
            var p4 = CreateSplit(panelWells, "SB_Wells", "Колодцы", "ZalnoFen.icons.NVK_V_32.png", "Создание колодцев: водопровод и канализация");
            AddSplitItem(p4, asmPath, "VK_Wells_Water", "Водопровод", "Колодцы водопровода: подбор состава и размещение.", "ZalnoFen.icons.NVK_V_16.png", typeof(ZalnoFen.NvkWaterCmd).FullName);
            AddSplitItem(p4, asmPath, "VK_Wells_Sewer", "Канализация", "Колодцы канализации: подбор состава, лоток, объём бетона.", "ZalnoFen.icons.NVK_K_16.png", typeof(ZalnoFen.NvkSewerCmd).FullName);

            // Вшиваем кнопки с редактированием в форму «Колодцы»
            _idleHandler = (s, e) => TryInjectButtonsIntoOpenWellsForms();
            // This is the WinForms `Application.Idle` event. It fires whenever the message loop
            // goes idle, so the scan runs very often and depends on the cheap skips inside it.
            Application.Idle += _idleHandler;

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication app)
        {
            // The null check covers a startup that returned `Failed` before the handler was
            // assigned.
            if (_idleHandler != null) Application.Idle -= _idleHandler;
            s_patchedForms.Clear();

            UpdateManager.TryRunPendingInstall();
            return Result.Succeeded;
        }

        // ------------- Helpers: wells form buttons -------------

        static void TryInjectButtonsIntoOpenWellsForms()
        {
            // Only forms tracked by WinForms `Application.OpenForms` are seen here.
            foreach (System.Windows.Forms.Form f in Application.OpenForms)
            {
                if (f == null || f.IsDisposed) continue;
                // Any form whose title contains "Колодцы" is a target, and the match ignores case.
                if (f.Text.IndexOf("Колодцы", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (s_patchedForms.Contains(f.Handle)) continue;

                try
                {
                    ZalnoFen.Ui.WellSpecButtons.InjectTo(f);
                    // The handle is recorded only after `InjectTo` returns without throwing. A
                    // form whose injection failed is therefore retried on the next Idle tick.
                    s_patchedForms.Add(f.Handle);
                    // Removing the handle on close lets a later form that gets the same handle
                    // value be patched again.
                    f.FormClosed += (ss, ee) => s_patchedForms.Remove(f.Handle);
                }
                catch (Exception ex)
                {
                    // Injection failures go only to debug output, and Revit continues.
                    Debug.WriteLine("[ZalnoFen] Inject buttons fail: " + ex.Message);
                }
            }
        }

        // ------------- Helpers: ribbon construction -------------

        static RibbonPanel GetOrCreatePanel(UIControlledApplication app, string tab, string name)
        {
            // Searches the tab's existing panels by exact name before creating a new one.
            foreach (var p in app.GetRibbonPanels(tab))
                if (p.Name == name) return p;
            return app.CreateRibbonPanel(tab, name);
        }

        static SplitButton CreateSplit(RibbonPanel panel, string id, string text, string largeRes, string tooltip)
        {
            var sbData = new SplitButtonData(id, text);
            // The `as` cast yields null if the added item is not a `SplitButton`. Callers pass
            // that null on, and `AddSplitItem` then ignores it.
            var sb = panel.AddItem(sbData) as SplitButton;
            if (sb != null)
            {
                sb.LargeImage = LoadEmbedded(largeRes);
                if (!string.IsNullOrEmpty(tooltip)) sb.ToolTip = tooltip;
            }
            return sb;
        }

        /// <summary>
        /// Добавляет пункт в SplitButton как PushButton.
        /// IMPORTANT: commandFullName должен быть полным именем типа команды в ZalnoFen.dll (с namespace).
        /// </summary>
        static void AddSplitItem(SplitButton sb, string asmPath, string internalName, string text, string tooltip,
                                 string smallRes, string commandFullName)
        {
            // A missing split button or an unresolved command name leaves the button out without
            // an error.
            if (sb == null || string.IsNullOrEmpty(commandFullName)) return;

            var pData = new PushButtonData(internalName, text, asmPath, commandFullName)
            {
                ToolTip = tooltip ?? string.Empty,
                AvailabilityClassName = typeof(DocAvailable).FullName,
                Image = LoadEmbedded(smallRes)
            };

            // For example, "ZalnoFen.icons.levels_16.png" becomes "ZalnoFen.icons.levels_32.png".
            // If that resource is missing, `LargeImage` stays unset.
            var large32 = To32From16(smallRes);
            var bmp32 = LoadEmbedded(large32);
            if (bmp32 != null) pData.LargeImage = bmp32;

            sb.AddPushButton(pData);
        }

        /// <summary>
        /// Returns a full type name that Revit can bind a push button to. In the first pass, the
        /// earliest candidate that exists with its exact full name wins. In the second pass, each
        /// candidate's text after its last dot is compared with type names in any namespace, and
        /// the first match that implements `IExternalCommand` wins. For example, "ZalnoFen.Etazhi"
        /// gives "Etazhi".
        /// </summary>
        static string ResolveCmd(Assembly asm, params string[] candidates)
        {
            // 1) exact
            foreach (var c in candidates)
                if (!string.IsNullOrEmpty(c) && asm.GetType(c, false) != null) return c;

            // 2) by short name (ignore namespace)
            foreach (var cand in candidates)
            {
                if (string.IsNullOrEmpty(cand)) continue;
                // For a name with no dot, `LastIndexOf` returns -1, so the whole string is used.
                var shortName = cand.Substring(cand.LastIndexOf('.') + 1);
                foreach (var t in asm.GetTypes())
                {
                    if (t.Name != shortName) continue;
                    if (typeof(IExternalCommand).IsAssignableFrom(t)) return t.FullName;
                }
            }

            return null;
        }

        // ------------- Embedded icons (W×H .png) -------------

        static string To32From16(string res16)
        {
            if (string.IsNullOrEmpty(res16)) return null;
            // `Replace` changes every "_16." in the string, not only the last one.
            return res16.Replace("_16.", "_32.");
        }

        static BitmapImage LoadEmbedded(string res)
        {
            if (string.IsNullOrEmpty(res)) return null;
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // `res` must be the full manifest resource name, namespace prefix included, for
                // example "ZalnoFen.icons.aupt_32.png".
                using (var s = asm.GetManifestResourceStream(res))
                {
                    if (s == null) { Debug.WriteLine("[ZalnoFen] Нет ресурса: " + res); return null; }
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = s;
                    // `OnLoad` makes `EndInit` read the whole stream into memory. Without it, the
                    // bitmap would depend on the stream that the `using` block disposes.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    return bmp;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("[ZalnoFen] LoadEmbedded fail: " + res + " → " + ex.Message);
                return null;
            }
        }
    }

    public class DocAvailable : IExternalCommandAvailability
    {
        /// <summary>
        /// Returns false when `app` is null or when no document is active in the UI.
        /// </summary>
        public bool IsCommandAvailable(UIApplication app, CategorySet cats)
            => app?.ActiveUIDocument != null;
    }
}
