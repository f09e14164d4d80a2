/*
 * Declares members for writing text lines, showing, hiding and titling a view.
 */
namespace DalviVia
{
    internal interface ILogView
    {
        void WriteLine(string msg);
        void Hide();
        void Pulse();
        void Disable();
        void Show();
        void SetTitle(string msg);
    }
}
