using MireBex.Views;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// Short notices on the main window; before it exists (the licence dialog at start-up) they
    /// are shown as messages.
    /// </summary>
    public static class Toast
    {
        public static void Success(string message) => Show(message, ToastKind.Success);
        public static void Warning(string message) => Show(message, ToastKind.Warning);

        public static void Error(string message)
        {
            var main = MainWindow.Current;
            if (main != null) main.ShowToast(message, ToastKind.Error);
            else Prompt.Error(message);
        }

        private static void Show(string message, ToastKind kind)
        {
            var main = MainWindow.Current;
            if (main != null) main.ShowToast(message, kind);
            else Prompt.Info(message);
        }
    }
}
