using System.Collections.Generic;
using System.Windows;

namespace ToolsUIAutomation {
    /// <summary>
    /// One cell element found by UIAutomationPvzHelper.FindCells: its name, visibility, bounds and
    /// the captions of its direct children.
    /// </summary>
    internal class UIAutomationPvzHelperElementData {
        public string name;
        public bool IsOffscreen;
        public Rect BoundingRectangle;
        public List<string> childName = new List<string>();

        public override string ToString() {
            return $"name: {name}, IsOffscreen: {IsOffscreen}, BoundingRectangle: {BoundingRectangle}, childName: [{string.Join(", ", childName)}]";
        }
    }
}
