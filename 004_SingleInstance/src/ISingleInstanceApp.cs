/*
 * Contract for an app that exposes exit state, fatal-error reporting and main-window display.
 */
namespace SingleInstance
{
    public interface ISingleInstanceApp
    {
        bool IsExiting { get; }
        void FatalError(string errorMessage);
        void ShowMainWindow();
    }
}
