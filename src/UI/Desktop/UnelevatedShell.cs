using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace UI.Desktop;

/// <summary>
/// Opens a link or file through the desktop shell that is already running, so the target
/// starts in the signed-in user's own unelevated token even when this process is elevated.
/// The shell's desktop folder view is found through its window list, and its
/// Application.ShellExecute does the opening.
/// </summary>
internal static class UnelevatedShell
{
    /// <summary>
    /// Shell constants CSIDL_DESKTOP, SWC_DESKTOP, SWFO_NEEDDISPATCH, SVGIO_BACKGROUND and
    /// SW_SHOWNORMAL.
    /// </summary>
    private const int CsidlDesktop = 0;
    private const int SwcDesktop = 8;
    private const int SwfoNeedDispatch = 1;
    private const uint SvgioBackground = 0u;
    private const int ShowNormal = 1;

    /// <summary>
    /// The CLSID of ShellWindows. The three after it are SID_STopLevelBrowser, IID_IShellBrowser
    /// and IID_IDispatch.
    /// </summary>
    private static readonly Guid ShellWindowsClass = new("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
    private static readonly Guid TopLevelBrowserService = new("4C96BE40-915C-11CF-99D3-00AA004AE837");
    private static readonly Guid ShellBrowserInterface = new("000214E2-0000-0000-C000-000000000046");
    private static readonly Guid DispatchInterface = new("00020400-0000-0000-C000-000000000046");

    /// <summary>
    /// Opens the target on a separate STA thread, waiting at most ten seconds for the shell.
    /// Returns whether it opened; otherwise <paramref name="failure"/> says why.
    /// </summary>
    public static bool TryOpen(string target, out string? failure)
    {
        string? error = null;
        var opened = false;

        var thread = new Thread(() =>
        {
            try
            {
                Open(target);
                opened = true;
            }
            catch (Exception ex)
            {
                error = $"{ex.GetType().Name}: {ex.Message}";
            }
        })
        {
            // Background, so a thread stuck in a shell call after a timeout doesn't keep the
            // process alive.
            IsBackground = true,
            Name = "open-link-unelevated"
        };
        // The shell objects used here need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Join makes the thread's writes to opened and error visible here. After a timeout the
        // thread may still finish, but its result is dropped.
        if (!thread.Join(TimeSpan.FromSeconds(10)))
        {
            failure = "the desktop shell did not answer within 10 seconds";
            return false;
        }

        failure = error;
        return opened;
    }

    private static void Open(string target)
    {
        // ShellWindows belongs to the running Explorer, so calls made through it run in that
        // process.
        dynamic shellWindows = Activator.CreateInstance(Type.GetTypeFromCLSID(ShellWindowsClass, true)!)
            ?? throw new InvalidOperationException("the shell's window list could not be created");

        object location = CsidlDesktop;
        object? root = null;
        // SWFO_NEEDDISPATCH makes the result an IDispatch for the desktop window.
        object? desktop = shellWindows.FindWindowSW(ref location, ref root, SwcDesktop, out int windowHandle, SwfoNeedDispatch);
        if (desktop is null)
        {
            throw new InvalidOperationException("no desktop window was found");
        }

        var service = TopLevelBrowserService;
        var browserInterface = ShellBrowserInterface;
        // Asks the desktop window for its top-level browser, then for the view currently shown.
        var browser = (IShellBrowser)((IServiceProvider)desktop).QueryService(ref service, ref browserInterface);
        browser.QueryActiveShellView(out var view);

        var dispatchInterface = DispatchInterface;
        // SVGIO_BACKGROUND with IDispatch asks for the view's own automation object, the folder
        // view, rather than any selected item.
        view.GetItemObject(SvgioBackground, ref dispatchInterface, out var folderView);

        dynamic folder = folderView;
        dynamic application = folder.Application;
        // Application is the Shell.Application of Explorer's process, so the target opens in
        // Explorer's unelevated token. The arguments and directory are empty, and 1 is
        // SW_SHOWNORMAL.
        application.ShellExecute(target, "", "", "open", ShowNormal);
    }

    [ComImport]
    [Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IServiceProvider
    {
        /// <summary>
        /// Returned as IUnknown. The caller casts it to the interface it asked for.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object QueryService(ref Guid service, ref Guid riid);
    }

    [ComImport]
    [Guid("000214E2-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellBrowser
    {
        // Slots before QueryActiveShellView, declared only to keep the vtable order.
        void GetWindow();
        void ContextSensitiveHelp();
        void InsertMenusSB();
        void SetMenuSB();
        void RemoveMenusSB();
        void SetStatusTextSB();
        void EnableModelessSB();
        void TranslateAcceleratorSB();
        void BrowseObject();
        void GetViewStateStream();
        void GetControlWindow();
        void SendControlMsg();
        /// <summary>
        /// Only position counts: this must stay the thirteenth declared method. The placeholders
        /// are never called, so their signatures don't matter.
        /// </summary>
        void QueryActiveShellView(out IShellView view);
    }

    [ComImport]
    [Guid("000214E3-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellView
    {
        // Slots before GetItemObject, declared only to keep the vtable order.
        void GetWindow();
        void ContextSensitiveHelp();
        void TranslateAccelerator();
        void EnableModeless();
        void UIActivate();
        void Refresh();
        void CreateViewWindow();
        void DestroyViewWindow();
        void GetCurrentInfo();
        void AddPropertySheetPages();
        void SaveViewState();
        void SelectItem();
        /// <summary>
        /// As in IShellBrowser, GetItemObject must stay the thirteenth declared method.
        /// </summary>
        void GetItemObject(uint item, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object result);
    }
}
