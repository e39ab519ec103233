/*
 * Starts a WPF drag from a tile or handle once the pressed mouse has moved past the system drag
 * distance. The data object is built only then, and onStart runs just before the drag begins.
 */
using System.Windows;
using System.Windows.Input;

namespace Meltavo.VzPlan.App.Controls;

internal static class SignDragDrop
{
    public static void Attach(FrameworkElement element, Func<DataObject> data, DragDropEffects effects, Action? onStart = null)
    {
        Point? start = null;
        element.PreviewMouseLeftButtonDown += (_, e) => start = e.GetPosition(element);
        element.PreviewMouseLeftButtonUp += (_, _) => start = null;
        element.PreviewMouseMove += (_, e) =>
        {
            if (start is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(element) - from;
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            start = null;
            onStart?.Invoke();
            DragDrop.DoDragDrop(element, data(), effects);
        };
    }
}
