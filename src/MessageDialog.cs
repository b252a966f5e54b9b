/*
 * Shows a Yes/No question or an OK notice titled zallanor, choosing the warning, question, error
 * or information icon from the bool flag.
 */
using System.Windows;

namespace Zallanor
{
    // Hộp thoại hỏi/báo của zallanor; owner có thể null.
    public static class MessageDialog
    {
        public static bool Ask(Window owner, string text, bool warning)
        {
            MessageBoxImage icon = warning ? MessageBoxImage.Warning : MessageBoxImage.Question;
            // With an owner the box is shown modal to that window; otherwise the overload without
            // an owner is used.
            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, text, "zallanor", MessageBoxButton.YesNo, icon)
                : MessageBox.Show(text, "zallanor", MessageBoxButton.YesNo, icon);
            return result == MessageBoxResult.Yes;
        }

        public static void Info(Window owner, string text, bool error)
        {
            MessageBoxImage icon = error ? MessageBoxImage.Error : MessageBoxImage.Information;
            if (owner != null) MessageBox.Show(owner, text, "zallanor", MessageBoxButton.OK, icon);
            else MessageBox.Show(text, "zallanor", MessageBoxButton.OK, icon);
        }
    }
}
