/*
 * Builds the window's small motion effects, the startup overlay, a dialog that branches files in
 * from another stream, and the server licensing page, plus the role properties that gate write
 * actions. The toolbar and shield effects attach handlers to a button and keep their transforms in
 * closure state, which they reset when the button is disabled or unloaded. Circuit rings put their
 * dots into one shared list, so PulseCircuitMotion and PauseCircuitMotion act on every ring built
 * so far. The startup overlay replays missed pulses each time the connecting text changes
 * visibility.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using Mirara.Core;
namespace Mirara.Desktop;
public sealed partial class MainWindow : Window{
    /// <summary>
    /// Shows a stream picker and a file grid, then branches the chosen files into the current
    /// repository under the same paths, logging one branch command per file.
    /// </summary>
    private async Task BranchFromStream()
    {
        // The current repository is left out of the list, so a stream cannot be branched into
        // itself.
        var sources=(await api.Get<StreamInfo[]>("v1/streams")).Where(s=>s.Name!=Repo).ToArray();var p=new DockPanel{Margin=new Thickness(18)};
        var source=new ComboBox{ItemsSource=sources,DisplayMemberPath="Name",SelectedIndex=-1,Margin=new Thickness(0,0,0,10)};DockPanel.SetDock(source,Dock.Top);p.Children.Add(source);
        var grid=Table();Column(grid,"Source path","Path");Column(grid,"Revision","Head",80);
        var apply=new Button{Content="Branch selected into this workspace",IsEnabled=false,Margin=new Thickness(0,10,0,0)};DockPanel.SetDock(apply,Dock.Bottom);p.Children.Add(apply);p.Children.Add(grid);
        var loadVersion=0;
        // Each selection bumps loadVersion, and a response is only shown if no newer selection
        // started meanwhile. Picking A, then B before A's files arrive, means A's late result is
        // dropped. Deleted files are filtered out.
        source.SelectionChanged+=async(_,_)=>{var version=++loadVersion;grid.ItemsSource=null;apply.IsEnabled=false;try{if(source.SelectedItem is not StreamInfo item)return;var files=await api.Get<RemoteFile[]>("v1/files"+Api.Query(("repo",item.Name)));if(version==loadVersion)grid.ItemsSource=files.Where(f=>!f.Deleted).ToArray();}catch(Exception ex){if(version==loadVersion){status.Text=ex.Message;grid.ItemsSource=null;}}};
        grid.SelectionChanged+=(_,_)=>apply.IsEnabled=grid.SelectedItems.Count>0;
        var dialog=DialogWindow("Branch from stream",p,850,580);
        // Setting DialogResult closes the dialog with true; any other way of closing returns false
        // or null, and nothing is branched.
        apply.Click+=(_,_)=>{dialog.DialogResult=true;};var accepted=dialog.ShowDialog()==true;if(!accepted)return;
        // Source and target paths are identical. ToDictionary throws if the grid ever yields two
        // files with the same Path.
        var paths=grid.SelectedItems.Cast<RemoteFile>().ToDictionary(f=>f.Path,f=>f.Path);
        // Refresh runs in the finally block, so the view reloads even when CopyFiles throws; the
        // exception still propagates afterwards.
        var workspace=Local();var change=Change();var sourceRepo=((StreamInfo)source.SelectedItem!).Name;foreach(var pair in paths)LogCommand("branch",$"//{sourceRepo}/{pair.Key}",$"//{Repo}/{pair.Value}");try{await Task.Run(()=>workspace.CopyFiles(api,change,paths,false,sourceRepo));}finally{await Refresh();}
    }
    /// <summary>
    /// Animations run only when the system allows client-area animation and high contrast is off.
    /// </summary>
    private static bool MotionEnabled=>SystemParameters.ClientAreaAnimation&&!SystemParameters.HighContrast;
    /// <summary>
    /// With FillBehavior.Stop, the property returns to its non-animated value when the animation
    /// ends. An opacity animation from 1 to .5 therefore snaps back to the base opacity afterwards.
    /// </summary>
    private static System.Windows.Media.Animation.DoubleAnimation Motion(double from,double to,int ms,bool reverse=false)=>new(from,to,TimeSpan.FromMilliseconds(ms)){AutoReverse=reverse,EasingFunction=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseInOut},FillBehavior=System.Windows.Media.Animation.FillBehavior.Stop};
    /// <summary>
    /// Returns the icon to show in the button and wires hover motion onto it. For "Delete" only the
    /// trash lid moves.
    /// </summary>
    private static FrameworkElement ToolbarGlyph(Button button,string name){
        static System.Windows.Shapes.Path Part(string geometry)=>new(){Data=Geometry.Parse(geometry),Stroke=Theme.IconRed,StrokeThickness=1.5,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round};
        var icon=DrawIcon(name,23,false);icon.Margin=new Thickness(0);FrameworkElement target=icon;
        // The lid is a separate path and becomes the animation target. The Viewbox scales the
        // 18x18 canvas up to the usual 23x23 glyph size.
        if(name=="Delete"){Canvas trash=new(){Width=18,Height=18};trash.Children.Add(Part("M 4,5 L 5,16 L 13,16 L 14,5 M 7,8 L 7,13 M 11,8 L 11,13"));var lid=Part("M 3,4 L 15,4 M 6,4 L 6,1 L 12,1 L 12,4");trash.Children.Add(lid);target=lid;icon=new Viewbox{Child=trash,Width=23,Height=23};}
        // The Delete lid turns about (3,4), the start of its top line, so it swings like a hinge
        // instead of spinning around its middle.
        var rotate=new RotateTransform();var translate=new TranslateTransform();var scale=new ScaleTransform(1,1);var tools=new TransformGroup{Children={rotate,translate,scale}};target.RenderTransform=tools;target.RenderTransformOrigin=new Point(.5,.5);if(name=="Delete"){target.RenderTransformOrigin=new Point(0,0);rotate.CenterX=3;rotate.CenterY=4;}
        button.MouseEnter+=Button_MouseEnter;button.MouseLeave+=Button_MouseLeave;
        // Shifts by magnitude toward the direction of travel, unless the move is under .75 px.
        // From 5 to 10 the shift is +magnitude. The enter and leave handlers pass the same X
        // twice, so they set 0.
        void Move(double point,double previous,double magnitude)=>translate.X=Math.Abs(previous-point)<.75?0:Math.Sign(point-previous)*magnitude;
        // Only Add, Delete and Branch rotate: Delete from -35° and the others from 35°, back to 0
        // in 120 ms. The Delete animation keeps its end value. The others clear first and use
        // Motion, which stops and leaves Angle at 0.
        void Button_MouseEnter(object s,MouseEventArgs e){var point=e.GetPosition(button);Move(point.X,point.X,2);if(MotionEnabled&&(name=="Add"||name=="Delete"||name=="Branch")){var beginning=name=="Delete"?-35:35;if(name=="Delete"){rotate.BeginAnimation(RotateTransform.AngleProperty,new System.Windows.Media.Animation.DoubleAnimation(beginning,0,TimeSpan.FromMilliseconds(120)){EasingFunction=new System.Windows.Media.Animation.CubicEase{EasingMode=System.Windows.Media.Animation.EasingMode.EaseOut}});}else{rotate.BeginAnimation(RotateTransform.AngleProperty,null);rotate.Angle=0;rotate.BeginAnimation(RotateTransform.AngleProperty,Motion(beginning,0,120));}}}
        void Button_MouseLeave(object s,MouseEventArgs e){var point=e.GetPosition(button);Move(point.X,point.X,1.5);}
        // Disabling the button drops running animations and restores every transform to identity,
        // so the glyph is not left tilted or shifted.
        button.IsEnabledChanged+=(_,_)=>{if(!button.IsEnabled){rotate.BeginAnimation(RotateTransform.AngleProperty,null);translate.BeginAnimation(TranslateTransform.XProperty,null);scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);rotate.Angle=0;translate.X=0;scale.ScaleX=1;scale.ScaleY=1;}};
        // On unload the hover handlers are detached and the animations cleared. The enabled-state
        // handler stays attached.
        button.Unloaded+=(_,_)=>{button.MouseEnter-=Button_MouseEnter;button.MouseLeave-=Button_MouseLeave;rotate.BeginAnimation(RotateTransform.AngleProperty,null);translate.BeginAnimation(TranslateTransform.XProperty,null);scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);};return icon;}
    /// <summary>
    /// Hover effect for a button: it fades and shrinks, its background flashes, and the icon scales
    /// down. Disabling resets all of it.
    /// </summary>
    private static void ShieldMotion(Button button,FrameworkElement icon){icon.RenderTransformOrigin=new Point(.5,.5);var scale=new ScaleTransform(1,1);icon.RenderTransform=scale;
        SizeChangedEventHandler? valueChanged=null;
        // Clips the button to its full size, moved left by half of (width-10) and padded 10 px
        // above and below. At ActualWidth 40 the clip starts at x=-15 and is 40 wide.
        void Arm(){var width=Math.Max(0,button.ActualWidth-10);button.Clip=new RectangleGeometry(new Rect(-width/2,-10,button.ActualWidth,button.ActualHeight+20));}
        // SizeChanged re-runs Arm while the width animates. A new brush is created so the colour
        // animation runs on a brush owned by this button, not the shared Theme.IconRed instance.
        // The scale is cut by .2 without animation, so repeated enters without a leave keep
        // shrinking it.
        button.MouseEnter+=(_,e)=>{Arm();button.BeginAnimation(UIElement.OpacityProperty,Motion(1,.5,85));button.BeginAnimation(FrameworkElement.WidthProperty,Motion(button.ActualWidth,Math.Max(0,button.ActualWidth-10),85));valueChanged=(_,_)=>Arm();button.SizeChanged+=valueChanged;button.Background=new SolidColorBrush(Theme.IconRed.Color);var colour=new ColorAnimation(Theme.IconRed.Color,Colors.White,TimeSpan.FromMilliseconds(85));colour.Completed+=(_,_)=>button.Background=Brushes.Transparent;((SolidColorBrush)button.Background).BeginAnimation(SolidColorBrush.ColorProperty,colour);if(MotionEnabled){scale.ScaleX=scale.ScaleX-.2;scale.ScaleY=scale.ScaleY-.2;}};
        // Leave undoes enter: the scale returns to 1, the size handler is detached, the clip is
        // removed, and a fresh white brush fades back to red before Theme.IconRed is restored.
        button.MouseLeave+=(_,e)=>{scale.ScaleX=1;scale.ScaleY=1;button.BeginAnimation(UIElement.OpacityProperty,Motion(.5,1,120));button.BeginAnimation(FrameworkElement.WidthProperty,Motion(button.ActualWidth,button.ActualWidth+10,120));button.SizeChanged-=valueChanged;valueChanged=null;button.Clip=null;button.Background=new SolidColorBrush(Colors.White);var colour=new ColorAnimation(Colors.White,Theme.IconRed.Color,TimeSpan.FromMilliseconds(120));colour.Completed+=(_,_)=>button.Background=Theme.IconRed;((SolidColorBrush)button.Background).BeginAnimation(SolidColorBrush.ColorProperty,colour);};
        button.Unloaded+=(_,_)=>{if(valueChanged!=null)button.SizeChanged-=valueChanged;button.BeginAnimation(UIElement.OpacityProperty,null);button.BeginAnimation(FrameworkElement.WidthProperty,null);scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);((SolidColorBrush)button.Background).BeginAnimation(SolidColorBrush.ColorProperty,null);};
        // Only reacts when motion is on and the button becomes disabled. Width goes back to
        // automatic, or to the parent button's width when Tag holds one, and the clip is rebuilt
        // for that width.
        button.IsEnabledChanged+=(_,_)=>{if(!MotionEnabled||button.IsEnabled)return;button.BeginAnimation(UIElement.OpacityProperty,null);button.BeginAnimation(FrameworkElement.WidthProperty,null);((SolidColorBrush)button.Background).BeginAnimation(SolidColorBrush.ColorProperty,null);scale.BeginAnimation(ScaleTransform.ScaleXProperty,null);scale.BeginAnimation(ScaleTransform.ScaleYProperty,null);button.Background=Brushes.Transparent;button.Clip=null;button.Width=double.NaN;if(button.Tag is Button parent){button.Width=parent.ActualWidth;Arm();}button.Opacity=1;scale.ScaleX=1;scale.ScaleY=1;};}
    /// <summary>
    /// Builds the connecting overlay and drives its dot ring from visibility changes of the
    /// connecting text.
    /// </summary>
    private FrameworkElement BuildStartup(){
        StackPanel text=new(){VerticalAlignment=VerticalAlignment.Center,HorizontalAlignment=HorizontalAlignment.Center};
        text.Children.Add(CircuitMotion(false));
        text.Children.Add(new TextBlock{Text="mirara",FontSize=26,FontWeight=FontWeights.SemiBold,HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,-12,0,8)});
        connecting.Text="Connecting to your server";connecting.Foreground=Theme.Muted;text.Children.Add(connecting);
        Button cancel=new(){Content="Cancel",HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,16,0,0),Padding=new Thickness(12,4,12,4)};cancel.Click+=(_,_)=>Close();text.Children.Add(cancel);
        var overlay=new Border{Child=text,Background=Theme.Background,Visibility=Visibility.Collapsed};
        // The overlay is shown whenever the connecting text is, so its Cancel can be reached.
        overlay.SetBinding(VisibilityProperty,new System.Windows.Data.Binding(nameof(Visibility)){Source=connecting});
        // Replaces the Theme.Background value with a dynamic reference, so the overlay background
        // follows the RmtBackground resource.
        overlay.SetResourceReference(Border.BackgroundProperty,"RmtBackground");
        // generation counts pulses already played, and -1 marks the ring as paused.
        var started=DateTime.UtcNow;var generation=0;
        var property=DependencyPropertyDescriptor.FromProperty(VisibilityProperty,typeof(TextBlock));
        // While the window is not loaded, or the connecting text is visible, the ring is paused.
        void paused(object? sender,EventArgs e){if(!IsLoaded||connecting.Visibility==Visibility.Visible){PauseCircuitMotion();generation=-1;return;}
            // Replays one pulse per 140 ms since the overlay was built. At 700 ms elapsed with
            // generation 0, next is 5 and slots 0 to 4 pulse. After a long pause many slots
            // repeat, and each one just restarts its animation.
            if(generation<0)generation=0;var elapsed=(DateTime.UtcNow-started).TotalMilliseconds;var next=Math.Max(generation,Math.Floor(elapsed/140));
            while(generation<next)PulseCircuitMotion(generation++ %8);}
        property.AddValueChanged(connecting,paused);Closed+=(_,_)=>property.RemoveValueChanged(connecting,paused);return overlay;
    }
    // The startup and loading mark: eight dots on a ring. PulseCircuitMotion lights the dots of one
    // slot in every mark shown; PauseCircuitMotion stops them all.
    private readonly List<System.Windows.Shapes.Ellipse> circuitDots=new();
    private FrameworkElement CircuitMotion(bool pulsing){
        var ring=new Canvas{Width=64,Height=64,Margin=new Thickness(0,0,0,16),HorizontalAlignment=HorizontalAlignment.Center};
        // Dot centres lie on a radius-24 circle around (32,32), the 28 offset being half a dot
        // less than the centre. Slot 2 sits at left 28, top 52. Dots are appended in slot order,
        // so index i belongs to slot i%8 in every ring.
        for(var i=0;i<8;i++){var dot=new System.Windows.Shapes.Ellipse{Width=8,Height=8,Fill=Theme.Accent,Opacity=.3};Canvas.SetLeft(dot,28+24*Math.Cos(i*Math.PI/4));Canvas.SetTop(dot,28+24*Math.Sin(i*Math.PI/4));ring.Children.Add(dot);circuitDots.Add(dot);}
        // A pulsing ring starts all eight slots at once, and the staggered begin times turn this
        // into one sweep.
        if(pulsing)for(var i=0;i<8;i++)PulseCircuitMotion(i);
        return ring;
    }
    /// <summary>
    /// Steps by 8 to reach the same slot in every ring. Each dot fades from 1 to .3 over 560 ms
    /// after a delay of 70 ms per slot, so slot 7 starts at 490 ms and holds .3 at the end.
    /// </summary>
    private void PulseCircuitMotion(int slot){if(!MotionEnabled)return;for(var i=slot;i<circuitDots.Count;i+=8)circuitDots[i].BeginAnimation(UIElement.OpacityProperty,new DoubleAnimation(1,.3,TimeSpan.FromMilliseconds(560)){BeginTime=TimeSpan.FromMilliseconds(70*slot)});}
    /// <summary>
    /// Clearing the animations returns every dot to its base opacity of .3.
    /// </summary>
    private void PauseCircuitMotion(){foreach(var dot in circuitDots)dot.BeginAnimation(UIElement.OpacityProperty,null);}
    /// <summary>
    /// Builds the licensing page for one server connection and loads its current licensing state
    /// before returning it inside a scroll viewer.
    /// </summary>
    private async Task<FrameworkElement> BuildLicensingPanel(Api connection,Action? changed=null)
    {
        StackPanel panel=new() { Margin = new Thickness(22) };
        panel.Children.Add(Heading("Server licensing",18));
        var summary=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,15)};panel.Children.Add(summary);
        var identity=new TextBox{IsReadOnly=true,ToolTip="Server identity; compare it in the account portal",Margin=new Thickness(0,0,0,15)};panel.Children.Add(identity);
        // new Uri requires an absolute address; the host name is used as the default label.
        var label=new TextBox{Text=new Uri(connection.Address).Host,ToolTip="A friendly server name for your account",Margin=new Thickness(0,0,0,12)};
        panel.Children.Add(new TextBlock{Text="Server label"});panel.Children.Add(label);
        var actions=new WrapPanel();var link=new Button{Content="Generate link code…",ToolTip="Link an unlinked server to one website account"};var refresh=new Button{Content="Refresh licensing",ToolTip="Refresh the signed entitlement and central seat allocation"};Button portal=new Button{Content="Open account portal",ToolTip="Manage ownership and authorize desktop seat allocation"};actions.Children.Add(link);actions.Children.Add(refresh);actions.Children.Add(portal);panel.Children.Add(actions);
        panel.Children.Add(Heading("Assign extra seats to this server",18));
        var pool=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};panel.Children.Add(pool);
        var row=new WrapPanel();var extra=new TextBox{Name="LicenseExtraSeats",Width=90,Text="0",ToolTip="Total extra seats for this server, in addition to its five free seats",IsEnabled=false};
        var assign=new Button{Name="AssignLicenseSeats",Content="Apply allocation",IsEnabled=false,ToolTip="Assign seats from the website owner's authorized pool"};row.Children.Add(extra);row.Children.Add(assign);panel.Children.Add(row);
        var detail=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=100,Margin=new Thickness(0,16,0,12)};panel.Children.Add(detail);
        panel.Children.Add(new TextBlock{Text="Create as many accounts as needed. Double-click a user in Users to assign or release a license. Super accounts need a license for source-control work too; administration remains available without one. The website owner authorizes a maximum desktop allocation in Your servers. Only existing seats in that account can be assigned here. No payment takes place.",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted});
        panel.Children.Add(new TextBlock{Text="Extra seats have a signed 24-hour offline entitlement. After expiry or capacity reduction, Super accounts are retained first, then the oldest assignments and excess users become unlicensed. Other licensed users continue working. Restored capacity requires explicit reassignment. Sign-in and administration stay available. Reduced seats remain reserved until old entitlements expire. Unlinking is confirmed by the website owner.",TextWrapping=TextWrapping.Wrap,Foreground=Theme.Muted,Margin=new Thickness(0,10,0,0)});
        // LicenseDialog holds all the controls plus the connection, and the button handlers below
        // run against it.
        var license=new LicenseDialog{link=link,label=label,refresh=refresh,extra=extra,assign=assign,connection=connection,identity=identity,summary=summary,detail=detail,pool=pool,changed=changed,owner=this};
        extra.TextChanged+=license.KeepExtrasChanged;link.Click+=license.Link;refresh.Click+=license.Refresh;assign.Click+=license.Allocate;portal.Click+=license.OpenPortal;
        // A failed first load shows its message in the detail box instead of failing page
        // creation.
        try{await license.RefreshLicense();}catch(Exception exception){detail.Text=exception.Message;}ScrollViewer page=new() { Content= panel};return page;
    }
    /// <summary>
    /// Both names are empty when nothing is selected, so callers get "" rather than null.
    /// </summary>
    private string WorkspaceName=>selectedWorkspace?.Name??"";
    private string Repo=>selectedRepository?.Name??"";
    /// <summary>
    /// In classic mode, the role is the strongest among repositories that a non-excluded view rule
    /// maps under "//name/". With rules for a writer repository and an admin repository, the role
    /// is admin. Otherwise the selected repository's role is used, or "" if there is none.
    /// </summary>
    private string WorkspaceRole=>workspaceSettings?.View?.Mode=="classic"
        ?catalog?.Repositories.Where(r=>workspaceSettings.View.Rules.Any(m=>!m.Exclude&&m.Depot.StartsWith($"//{r.Name}/",StringComparison.Ordinal))).OrderByDescending(r=>r.Role switch{"admin"=>4,"maintainer"=>3,"writer"=>2,_=>1}).FirstOrDefault()?.Role??""
        :selectedRepository?.Role??"";
    /// <summary>
    /// Maintainer and admin include write rights; any other role, or none, is read-only.
    /// </summary>
    private bool Writer=>WorkspaceRole is "writer" or "maintainer" or "admin";
    /// <summary>
    /// Newline separates the parts, so the key differs for each server, user and workspace
    /// combination.
    /// </summary>
    private string FolderKey=>string.Join("\n",api.Address,api.Username,WorkspaceName);
}
