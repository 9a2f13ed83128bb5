/*
 * Builds and runs a borderless, non-resizable dark window around a JournalModel and RecorderHost.
 * The window holds a cover section, a footer row of buttons with a version label, and a
 * collapsible details panel. The constructor must run before Start, which sizes and centers the
 * window, creates the tray icon, starts the host and then opens or hides the window. Model events,
 * visibility changes and size changes all lead to QueueLayout, which fits the window to its
 * content on a low-priority dispatcher pass. The closing flag, set once by QuitAsync, stops later
 * refreshes, layout passes and reopening, and lets the final Close go through.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Path=System.IO.Path;
namespace RalveFen.DziennikPokladowy.Windows;
internal sealed class JournalWindow:Window{
    readonly RecorderHost host=new RecorderHost();
    readonly Grid root,footer;
    readonly StackPanel body;
    readonly JournalModel model;
    readonly JournalCover cover;
    readonly JournalDetails details;
    readonly Action updateOptions;
    readonly Button cancel;
    readonly TextBlock version;
    NotificationIcon? tray;
    /// <summary>
    /// started stays false until Start, so layout and visibility tracking stay idle during
    /// construction. layoutPending merges repeated layout requests into one queued pass.
    /// initialFocusSet stays false until a focus attempt succeeds.
    /// </summary>
    bool optionsOpen,layoutPending,started,closing,initialFocusSet;
    readonly nint hwnd;
    readonly WindowSessionEnd sessionEnd;
    const string Gear="M9.6 2h4.8l.5 3.2 1.5.9 3-.9 2.4 4.2-2.4 2.2v1.8l2.4 2.2-2.4 4.2-3-.9-1.5.9-.5 3.2H9.6l-.5-3.2-1.5-.9-3 .9-2.4-4.2 2.4-2.2v-1.8L2.2 9.4l2.4-4.2 3 .9 1.5-.9Z M15 12.5a3 3 0 1 1-6 0 3 3 0 1 1 6 0Z";
    const string Ship="M21 3 19.8 7.7l-3.8 3.8 2 7.5-1.6 1.4-3.8-5.9-3.1 2.5-.3 3.2-1 1.1-1.7-3.5L3 16.1 4.1 15h3.5l2.4-3.2-6-3.6 1.3-1.6 7.6 1.8 3.8-3.8Z";
    const string Cross="M6 6 18 18 M18 6 6 18";
    [DllImport("user32.dll",EntryPoint="IsIconic")] static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll",EntryPoint="GetDpiForWindow")] static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll",EntryPoint="ReleaseCapture")] static extern bool ReleaseCapture();
    [DllImport("user32.dll",EntryPoint="SendMessageW")] static extern nint SendMessageW(nint window,uint message,nuint wParam,nint lParam);
    internal JournalWindow(){
        root=new Grid{RequestedTheme=ElementTheme.Dark,Background=JournalStyle.Brush("#081726"),IsTabStop=true,UseSystemFocusVisuals=false};
        body=new StackPanel{Spacing=11,Margin=new Thickness(16,0,16,0)};footer=new Grid{Height=36};
        Title=WindowsInstallation.IsPackaged?global::Windows.ApplicationModel.Package.Current.DisplayName:WindowsInstallation.ProductName;SystemBackdrop=null;
        // When the session ends, the window quits with sessionEnding set to true, which puts a
        // time limit on the host shutdown.
        hwnd=WindowNative.GetWindowHandle(this);sessionEnd=new WindowSessionEnd(hwnd,()=>{_=QuitAsync(true);});
        var presenter=(OverlappedPresenter)AppWindow.Presenter;presenter.IsMaximizable=false;presenter.IsResizable=false;presenter.SetBorderAndTitleBar(false,false);AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory,"Assets","RalveFenIcon.ico"));
        var scroller=new ScrollViewer{Margin=new Thickness(0,16,0,16),Content=body,HorizontalScrollMode=ScrollMode.Disabled,
            HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,ZoomMode=ZoomMode.Disabled,IsTabStop=false};root.Children.Add(scroller);
        Content=root;model=new JournalModel(host,DispatcherQueue);
        // On a drag request, mouse capture is released before the message is sent to the window's
        // own handle.
        cover=new JournalCover(model,Minimize);cover.DragRequested+=()=>{ReleaseCapture();SendMessageW(hwnd,0xa1,2,0);};
        details=new JournalDetails(model,root);
        body.Children.Add(cover.Content);body.Children.Add(footer);body.Children.Add(details.Content);details.Content.Visibility=Visibility.Collapsed;
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,HorizontalAlignment=HorizontalAlignment.Left};
        var options=FooterButton("Opcje","toggleOptions",Gear,82,ToggleOptions,out updateOptions,()=>optionsOpen);
        cancel=FooterButton("Przerwij","cancelLink",Cross,92,model.CancelPairing,out _);cancel.Visibility=Visibility.Collapsed;
        actions.Children.Add(options);actions.Children.Add(cancel);
        var link=FooterButton("RalveFen.pl","ralveFenLink",Ship,112,()=>RecorderHost.Open("/"),out _);link.HorizontalAlignment=HorizontalAlignment.Right;
        AutomationProperties.SetName(link,"Otwórz RalveFen.pl w przeglądarce");
        version=JournalStyle.Text("v"+ReleaseVersion(),12,false,"#a6bdcd");
        version.HorizontalAlignment=HorizontalAlignment.Center;
        footer.Children.Add(version);footer.Children.Add(actions);footer.Children.Add(link);
        footer.SizeChanged += (_,_)=>FitVersion();
        model.Paired+=Minimize;model.Changed+=RefreshView;
        // QuitAsync sets closing before it calls Close, so its own Close passes through here. Any
        // other close is cancelled and becomes a hide when the tray icon is available, or a full
        // quit when it is not.
        AppWindow.Closing+=(sender,e)=>{
            if(closing)return;
            e.Cancel=true;
            if(tray?.Available==true)Hide();
            else _=QuitAsync(false);
        };
        AppWindow.Changed+=(sender,e)=>{
            // Size changes count here because minimizing is detected through IsIconic, not only
            // through visibility.
            if(!started||closing||!(e.DidVisibilityChange||e.DidPresenterChange||e.DidSizeChange))return;
            bool shown=AppWindow.IsVisible&&!IsIconic(hwnd);
            if(model.PanelVisible==shown)return;
            host.Hidden=!shown;model.PanelVisible=shown;
            // Hiding closes open modals one at a time until none remain. Showing again rechecks
            // consents and updates, then refits the window.
            if(!shown)while(details.ModalOpen)details.CloseModal();else{_=model.CheckConsentsAsync(false);_=host.Updates.CheckAsync();QueueLayout();}
        };
        root.Loaded+=(_,_)=>{root.XamlRoot.Changed+=(_,_)=>QueueLayout();QueueLayout();};
        body.SizeChanged+=(_,_)=>QueueLayout();
        root.CharacterReceived+=(sender,e)=>{
            // Shortcut keys are skipped while a modal is open or while text is being typed into a
            // TextBox.
            if(details.ModalOpen||e.OriginalSource is TextBox)return;
            switch(e.Character){
                case '?':_=details.ShowHelpAsync();break;
                case 'Q' or 'q':if(tray?.Available==true)Hide();else _=QuitAsync(false);break;
                case 'R' or 'r':_=model.RefreshAsync();break;
                default:return;
            }
            e.Handled=true;
        };
    }
    /// <summary>
    /// repaint receives the updater from JournalStyle.Decorate, so the caller can redraw the button
    /// when the selected state changes. Only the options button passes a selected callback.
    /// </summary>
    static Button FooterButton(string caption,string id,string path,int width,Action action,out Action repaint,Func<bool> selected=null){
        var content=new StackPanel{Orientation=Orientation.Horizontal,Spacing=7,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        // The path string is inserted into the XAML markup as it is, and it is drawn on a 24 by 24
        // canvas scaled down to 16 by 16.
        Viewbox icon=(Viewbox)XamlReader.Load($"<Viewbox xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Width=\"16\" Height=\"16\">\n" +
            $"    <Canvas Width=\"24\" Height=\"24\"><Path Data=\"{path}\" Stroke=\"#9bddec\" StrokeThickness=\"1.65\"\n      StrokeLineJoin=\"Round\" StrokeStartLineCap=\"Round\" StrokeEndLineCap=\"Round\"/></Canvas>\n</Viewbox>");
        content.Children.Add(icon);content.Children.Add(JournalStyle.Text(caption,14,true,"#edf5fa"));
        Border surface=new(){Margin=new Thickness(0,2,0,2),CornerRadius=new CornerRadius(5),BorderThickness=new Thickness(1),Child=content};
        Button button=JournalStyle.CleanButton();button.Width=width;button.Height=36;button.Content=surface;
        AutomationProperties.SetName(button,caption);AutomationProperties.SetAutomationId(button,id);repaint=JournalStyle.Decorate(button,surface,selected);
        button.Click+=(_,_)=>action();return button;
    }
    /// <summary>
    /// Checks PUBLIC_VERSION first, then RELEASE_VERSION, both beside the executable. If neither
    /// exists, unpackaged builds report "beta" and packaged builds report the package version as
    /// Major.Minor.Build-Revision.
    /// </summary>
    static string ReleaseVersion(){
        string path=Path.Combine(AppContext.BaseDirectory,"PUBLIC_VERSION");
        if(File.Exists(path))return File.ReadAllText(path).Trim();
        string releasePath=Path.Combine(AppContext.BaseDirectory,"RELEASE_VERSION");
        if(File.Exists(releasePath))return File.ReadAllText(releasePath).Trim();
        if(!WindowsInstallation.IsPackaged)return"beta";
        var version=global::Windows.ApplicationModel.Package.Current.Id.Version;
        return$"{version.Major}.{version.Minor}.{version.Build}-{version.Revision}";
    }
    /// <summary>
    /// The label is centered, so each side has half of the leftover width. For example, a 448-wide
    /// footer with a 40-wide label leaves 204 on each side. That is enough to show the label, even
    /// with the wider threshold that applies while the model is linking and the cancel button is
    /// visible.
    /// </summary>
    void FitVersion(){
        version.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity,36));
        double sideSpace=(footer.ActualWidth-version.DesiredSize.Width)/2;
        version.Visibility=sideSpace>=(model.Linking?190:120)?Visibility.Visible:Visibility.Collapsed;
    }
    void ToggleOptions(){optionsOpen=!optionsOpen;details.Content.Visibility=optionsOpen?Visibility.Visible:Visibility.Collapsed;updateOptions();QueueLayout();}
    void RefreshView(){if(closing)return;cover.Refresh();cancel.Visibility=model.Linking?Visibility.Visible:Visibility.Collapsed;FitVersion();QueueLayout();}
    /// <summary>
    /// Fits the window to its content once per dispatcher pass, at low priority, so that pending
    /// layout is done first. The conditions are checked again inside the pass, because the window
    /// may have closed, hidden or minimized in the meantime.
    /// </summary>
    void QueueLayout(){
        if(layoutPending||closing||!started||root.XamlRoot==null)return;
        layoutPending=true;
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low,()=>{
            layoutPending=false;
            if(closing||!model.PanelVisible||IsIconic(hwnd))return;
            var xaml=root.XamlRoot;if(xaml==null)return;
            double scale=xaml.RasterizationScale;
            var workArea=DisplayArea.GetFromWindowId(AppWindow.Id,DisplayAreaFallback.Nearest).WorkArea;
            // Logical width is the work-area width in DIPs minus 24, clamped to the range 320 to
            // 480. For example, a 1920-pixel area at scale 1.5 gives 1256, so the width is 480.
            double logicalWidth=Math.Min(480,Math.Max(320,workArea.Width/scale-24));
            body.Measure(new global::Windows.Foundation.Size(logicalWidth,double.PositiveInfinity));
            // The height is the content height plus 32, at least 398, and capped at the work-area
            // height minus 36 (but never below 260). For example, a 1040-pixel area at scale 1.5
            // caps at about 657, so 500 of content gives 532.
            double logicalHeight=Math.Min(Math.Max(260,workArea.Height/scale-36),Math.Max(398,Math.Ceiling(body.DesiredSize.Height)+32));
            // Chrome is the difference between the outer size and the client size. It is added
            // back so that the client area gets the full logical size.
            int chromeWidth=Math.Max(0,AppWindow.Size.Width-AppWindow.ClientSize.Width);
            int chromeHeight=Math.Max(0,AppWindow.Size.Height-AppWindow.ClientSize.Height);
            int width=Math.Clamp((int)Math.Round(logicalWidth*scale)+chromeWidth,1,workArea.Width);
            int height=Math.Clamp((int)Math.Round(logicalHeight*scale)+chromeHeight,1,workArea.Height);
            // The current position is kept but pulled inside the work area. MoveAndResize is
            // called only when something actually differs, which avoids feeding more change
            // events.
            int x=Math.Clamp(AppWindow.Position.X,workArea.X,workArea.X+workArea.Width-width);
            int y=Math.Clamp(AppWindow.Position.Y,workArea.Y,workArea.Y+workArea.Height-height);
            if(AppWindow.Size.Width!=width||AppWindow.Size.Height!=height||AppWindow.Position.X!=x||AppWindow.Position.Y!=y)
                AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x,y,width,height));
            // Focus is requested on every pass until one attempt succeeds.
            if(!initialFocusSet)initialFocusSet=root.Focus(FocusState.Programmatic);
        });
    }
    /// <summary>
    /// Sets the first size from the window DPI, because XamlRoot may not exist yet. For example,
    /// 144 DPI gives a scale of 1.5, which makes a 720 by 597 window centered in the work area.
    /// </summary>
    internal void Start(bool visible){
        var workArea=DisplayArea.GetFromWindowId(AppWindow.Id,DisplayAreaFallback.Nearest).WorkArea;
        double scale=GetDpiForWindow(hwnd)/96.0;
        int width=Math.Clamp((int)Math.Round(480*scale),1,workArea.Width);
        int height=Math.Clamp((int)Math.Round(398*scale),1,workArea.Height);
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(workArea.X+(workArea.Width-width)/2,
            workArea.Y+(workArea.Height-height)/2,width,height));
        EnsureTray();host.Start();started=true;
        // Without a working tray icon, the window is always opened, so it cannot start hidden with
        // no way to reach it.
        if(tray?.Available!=true||visible)Open();else Hide();
    }
    void EnsureTray(){
        // Creates the tray icon only once. Its callbacks, in order, toggle the window, open it,
        // open the account page, and close the panel or quit.
        tray??=new NotificationIcon(hwnd,()=>{
            if(host.Hidden)Open();
            else Hide();
        },Open,()=>RecorderHost.Open("/konto/dziennik-gry"),()=>{_=WindowsInstallation.IsPackaged?ClosePanelAsync():QuitAsync(false);});
        cover.KeepInTray=tray.Available;
    }
    /// <summary>
    /// A minimized window is restored before Show, and each opening reloads consents, journal data
    /// and the update check.
    /// </summary>
    internal void Open(){if(closing)return;EnsureTray();host.Hidden=false;model.PanelVisible=true;if(AppWindow.Presenter is OverlappedPresenter p&&p.State==OverlappedPresenterState.Minimized)p.Restore();AppWindow.Show();Activate();
        _=model.CheckConsentsAsync(false);_=model.RefreshAsync();_=host.Updates.CheckAsync();QueueLayout();}
    /// <summary>
    /// With no tray icon, the window is minimized instead, and it is marked hidden so that the
    /// model treats it the same as a hidden window.
    /// </summary>
    void Minimize(){if(tray?.Available==true)Hide();else if(AppWindow.Presenter is OverlappedPresenter p){p.Minimize();host.Hidden=true;model.PanelVisible=false;}}
    void Hide(){
        while(details.ModalOpen)details.CloseModal();
        host.Hidden=true;model.PanelVisible=false;AppWindow.Hide();
    }
    /// <summary>
    /// A paired binding keeps the host running with the window hidden and the tray icon disposed.
    /// Open creates a new icon later. Without pairing, the application quits.
    /// </summary>
    async Task ClosePanelAsync(){
        bool linked=(await host.ReadBindingAsync()).Paired;
        if(linked){Hide();tray?.Dispose();tray=null;}
        else await QuitAsync(false);
    }
    /// <summary>
    /// Runs only once, because later calls return at the closing flag. The model is disposed before
    /// the host stops.
    /// </summary>
    async Task QuitAsync(bool sessionEnding=false){
        if(closing)return;closing=true;model.Dispose();
        // When the session is ending, the wait for the host is limited to three seconds, and only
        // that timeout is swallowed. The finally block still disposes the tray icon and the
        // session hook, closes the window and exits.
        try{var stop=host.StopAsync();if(sessionEnding)await stop.WaitAsync(TimeSpan.FromSeconds(3));else await stop;}
        catch(TimeoutException)when(sessionEnding){}
        finally{sessionEnd.Dispose();tray?.Dispose();Close();Application.Current.Exit();}
    }
}
