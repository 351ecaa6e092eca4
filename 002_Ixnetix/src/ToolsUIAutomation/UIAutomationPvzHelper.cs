/*
 * Finds a desktop window by its UI Automation name and walks its raw element tree to collect
 * elements whose name contains a cell caption, together with their child names, on-screen bounds
 * and offscreen flag. FindTargetWindow supplies a top-level window that can serve as the root for
 * FindCells. FindCells keeps a shared static starting element between calls and falls back to the
 * given root when IsElementAlive rejects it. The collected cells are returned only if the same
 * walk also met an element whose name contains the acceptance caption; otherwise the caller gets
 * an empty list.
 */
using System.Collections.Generic;
using System.Windows.Automation;
using static Ixnetix.ToolClass;

namespace ToolsUIAutomation {
    /// <summary>
    /// UIAutomationHelper для работы с программой wb пвз( WB PVZ)
    /// </summary>
    internal static class UIAutomationPvzHelper {
        /// <summary>
        /// Shared by all callers without locking. It is set by FindCells on the first cell it sees
        /// and cleared when it is no longer alive.
        /// </summary>
        private static AutomationElement parent;
        #region Методы по приёму от сотрудников   
        /// <summary>
        /// Находим окно программы
        /// </summary>
        /// <param name="windowTitle">заголовок окна</param>
        /// <returns></returns>
        public static AutomationElement FindTargetWindow(string windowTitle = "WB PVZ") {
            var condition = new PropertyCondition(AutomationElement.NameProperty, windowTitle);
            // Only direct children of the desktop root are searched, so a window nested under
            // another one is not matched; FindFirst returns null when nothing matches.
            return AutomationElement.RootElement.FindFirst(TreeScope.Children, condition);
        }
        /// <summary>
        /// Ищем ячейки, перебираем окна
        /// </summary>
        public static List<UIAutomationPvzHelperElementData> FindCells(AutomationElement root) {
            LogInfo(nameof(UIAutomationPvzHelper),"FindCells start");
            var cells = new List<UIAutomationPvzHelperElementData>();
            var walker = TreeWalker.RawViewWalker;
            var stack = new Stack<AutomationElement>();
            // Starting from the cached element narrows the walk to the cell area; the full root is
            // used when nothing is cached or the cache went stale.
            if (parent == null) {
                LogInfo(nameof(UIAutomationPvzHelper), "Ищем в root");
                stack.Push(root);
            } else if (IsElementAlive(parent)) {
                LogInfo(nameof(UIAutomationPvzHelper), "Ищем в parent");
                stack.Push(parent);
            } else {
                LogInfo(nameof(UIAutomationPvzHelper), "Неактуальный parent, берем root");
                parent = null;
                stack.Push(root);
            }
            bool found = false;
            string acceptanceCaption = "Принять товар без ШК";
            string cellCaption = "Ячейка";
            try {
                // Depth-first walk: siblings are pushed in order, so the last sibling is popped
                // and visited first.
                while (stack.Count > 0) {
                    var current = stack.Pop();
                    try {
                        // A failure reading this element's properties is swallowed, so one
                        // vanished element does not end the walk, and its children are still
                        // visited below.
                        string name = current.Current.Name;
                        if (!string.IsNullOrEmpty(name) && name.Contains(cellCaption)) {
                            if (parent == null) {
                                LogInfo(nameof(UIAutomationPvzHelper), "Установили parent");
                                // The element three levels above the first found cell becomes the
                                // starting point for later calls.
                                parent = walker.GetParent(walker.GetParent(walker.GetParent(current)));
                            }
                            UIAutomationPvzHelperElementData element = new UIAutomationPvzHelperElementData();
                            element.name = name;
                            element.IsOffscreen = current.Current.IsOffscreen;
                            element.BoundingRectangle = current.Current.BoundingRectangle;
                            // Проходим по детям
                            var child = walker.GetFirstChild(current);
                            while (child != null) {
                                try {
                                    string childName = child.Current.Name;
                                    // Child names that are empty, or that fail to read, are
                                    // skipped so the remaining siblings are still collected.
                                    if(!string.IsNullOrEmpty(childName))
                                        element.childName.Add(childName);
                                } catch {
                                }
                                child = walker.GetNextSibling(child);
                            }
                            cells.Add(element);
                        }
                        // Checked separately from the cell test, so the acceptance element may
                        // appear anywhere in the walk, before or after the cells.
                        if (!string.IsNullOrEmpty(name) && name.Contains(acceptanceCaption)) {
                            LogInfo(nameof(UIAutomationPvzHelper), "Обнаружили страницу приёмки");
                            found = true;
                        }
                    } catch { }
                    if (current == null) {
                        break;
                    }
                    var childToVisit = walker.GetFirstChild(current);
                    while (childToVisit != null) {
                        stack.Push(childToVisit);
                        childToVisit = walker.GetNextSibling(childToVisit);
                    }
                }
            } finally {
                // Cells found on any page other than the acceptance page are discarded here, so
                // they never reach the caller.
                if (found) {
                    LogInfo(nameof(UIAutomationPvzHelper), $"Отправляем ячейки {cells.Count}");
                } else {
                    LogInfo(nameof(UIAutomationPvzHelper), $"Не страница приёмки, возвращаем пустой список");
                    cells = new List<UIAutomationPvzHelperElementData>();
                }
            }
            return cells;
        }
        /// <summary>
        /// An element counts as alive when it is non-null, its properties can still be read and its
        /// bounding rectangle is not empty.
        /// </summary>
        public static bool IsElementAlive(AutomationElement element) {
            if (element == null)
                return false;
            try {
                // Обращаем к любому свойству, чтобы убедиться, что элемент всё ещё доступен
                var name = element.Current.Name;

                // An element that is readable but has an empty rectangle is also treated as dead,
                // which makes FindCells fall back to the root.
                var rect = element.Current.BoundingRectangle;
                if (rect.IsEmpty)
                    return false;

                return true;
            }catch (ElementNotAvailableException) {
                // Элемент устарел или удалён
                return false;
            }

        }
        #endregion

    }
}
