// Stand-in for the Apple types that the Dashboard's picker code names: the MAUI host cannot run here.
namespace Foundation
{
    public sealed class NSUrl
    {
        private NSUrl(string path) => Path = path;

        public string Path { get; }

        public static NSUrl FromFilename(string path) => new(path);
    }
}

namespace UIKit
{
    using Foundation;

    public enum UIModalPresentationStyle
    {
        FormSheet
    }

    public sealed class UIDocumentPickedAtUrlsEventArgs(NSUrl[] urls) : EventArgs
    {
        public NSUrl[] Urls { get; } = urls;
    }

    public class UIViewController
    {
        public UIViewController? PresentedViewController { get; private set; }

        public UIModalPresentationStyle ModalPresentationStyle { get; set; }

        public void PresentViewController(UIViewController controller, bool animated, Action? completion)
        {
            PresentedViewController = controller;
            completion?.Invoke();
        }
    }

    public sealed class UIDocumentPickerViewController : UIViewController
    {
        public UIDocumentPickerViewController(NSUrl[] urls, bool asCopy)
        {
        }

        public bool ShouldShowFileExtensions { get; set; }

        // No picker is ever shown here, so neither event is raised.
#pragma warning disable CS0067

        public event EventHandler<UIDocumentPickedAtUrlsEventArgs>? DidPickDocumentAtUrls;

        public event EventHandler? WasCancelled;
#pragma warning restore CS0067
    }
}
