/*
 * Builds the main source-control window. It declares the controls and view state that the partial
 * class shares, and the constructor sets window defaults and styles. It then stacks the shell,
 * login and startup layers in one grid and wires handlers for pending selection, filtering, system
 * theme changes and closing. Run wraps each asynchronous operation with a single-flight guard, a
 * cancellation source handed to the API client, status text, logging and error reporting. Action
 * creates labelled buttons whose commands come from BindCommand, and Table, Column and Heading are
 * static factories for consistently styled grids, columns and headings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Media;
using Mirara.Core;

namespace Mirara.Desktop;

public sealed partial class MainWindow : Window
{
    ComboBox changesUser = new() { Width = 160, DisplayMemberPath = "Label", IsTextSearchEnabled = true, ToolTip = "Filter pending changelists by user" };
    ComboBox changesWorkspace = new() { Width = 190, DisplayMemberPath = "Label", IsTextSearchEnabled = true, ToolTip = "Filter pending changelists by workspace" };
    TreeView changeDirectoryTree = new() { Visibility = Visibility.Collapsed, BorderThickness = new Thickness(0) };
    TreeView changelistTree = new() { BorderThickness = new Thickness(0) };
    /// <summary>
    /// Starts as an empty array rather than null, so code can enumerate it before any shelves have
    /// been loaded.
    /// </summary>
    Shelf[] workspaceShelves = Array.Empty<Shelf>();
    Changelist[] workspaceChanges = Array.Empty<Changelist>();
    Grid changeMetadataHeader = new() { Background = Theme.Surface, HorizontalAlignment = HorizontalAlignment.Stretch };
    ScrollViewer changeMetadataScroll = new()
    {
        Margin = new Thickness(0, 0, 0, 0),
        Padding = new Thickness(23, 0, 4, 0),
        Background = Theme.Background,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
    };
    DataGrid metadataColumns = new()
    {
        AutoGenerateColumns = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        Height = 28,
        BorderThickness = new Thickness(0),
        CanUserAddRows = false,
        CanUserReorderColumns = true,
        CanUserResizeColumns = true,
        CanUserSortColumns = true,
        IsReadOnly = true
    };
    List<(FrameworkElement, UiCommand, string)> commandControls = new();
    /// <summary>
    /// Hit testing is off, so while the overlay is shown it does not intercept drops or clicks
    /// meant for the controls beneath it; it starts collapsed.
    /// </summary>
    Border fileDropOverlay = new()
    {
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
        CornerRadius = new CornerRadius(8),
        Background = Theme.Surface,
        BorderBrush = Theme.IconBlue,
        BorderThickness = new Thickness(1),
        Padding = new Thickness(24),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        MaxWidth = 360
    };
    TextBlock dropTitle = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 12, 0, 5) };
    TextBlock dropDestination = new() { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 300, Foreground = Theme.Muted };
    /// <summary>
    /// Starts as the identity scale (1, 1), so the drop content is drawn at normal size until the
    /// scale is changed.
    /// </summary>
    ScaleTransform dropScale = new(1, 1);
    /// <summary>
    /// Field initializers may only call static members, which is why Table, like ResizeHandle
    /// below, is static; each call yields a separate grid instance.
    /// </summary>
    DataGrid searchResults = Table();
    /// <summary>
    /// Index 0 preselects "Server and workspace", the broadest of the three scopes.
    /// </summary>
    ComboBox searchScope = new() { ItemsSource = new[] { "Server and workspace", "Server", "Workspace" }, SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 8) };
    CheckBox searchDeleted = new() { Content = "Include deleted files", Margin = new Thickness(0, 0, 8, 5) };
    CheckBox searchCase = new() { Content = "Match case", Margin = new Thickness(0, 0, 8, 5) };
    TextBlock searchCount = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    DataGrid historyGrid = Table();
    Grid layout = new();
    DockPanel shell = new() { Margin = new Thickness(8, 2, 8, 8) };
    TextBlock status = new() { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap };
    ComboBox pending = new() { MinWidth = 250, DisplayMemberPath = "Description" };
    DataGrid staged = Table();
    TextBlock details = new()
    {
        Text = "Select a file to inspect its revision history and lock.",
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Foreground = Theme.Muted,
        Margin = new Thickness(6, 4, 6, 4)
    };
    TextBox filter = new() { Width = 220, ToolTip = "Filter files" };
    TextBox server = new();
    TextBox username = new();
    PasswordBox password = new();
    TextBlock loginError = new() { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap };
    TextBlock connecting = new() { Text = "Connecting…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
    string localProblem = "";
    List<LocalFile> rows = new();
    RemoteFile[] remote = Array.Empty<RemoteFile>();
    StackPanel progressPanel = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0, 4, 0),
        Visibility = Visibility.Collapsed
    };
    ActivityLog operationLog = new();
    TreeView folderTree = new() { Background = Theme.Surface, BorderBrush = Theme.Border, Padding = new Thickness(8) };
    TreeView serverTree = new() { Background = Theme.Surface, BorderBrush = Theme.Border, Padding = new Thickness(8) };
    TabControl treeTabs = new();
    TextBlock treeHint = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) };
    TextBox selectedPath = new()
    {
        IsReadOnly = true,
        IsReadOnlyCaretVisible = true,
        BorderThickness = new Thickness(1),
        BorderBrush = Theme.Border,
        Background = Theme.Surface,
        FontSize = 12,
        Padding = new Thickness(6, 4, 6, 4),
        MinHeight = 28,
        TextWrapping = TextWrapping.NoWrap,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        ToolTip = "Full path of the selected file or folder. Click here, then Ctrl+A and Ctrl+C to copy; or select part of the path.",
        Margin = new Thickness(0, 5, 0, 0)
    };
    string folderPrefix = "";
    string treeFile = "";
    string[] localDirectories = Array.Empty<string>();
    /// <summary>
    /// Ticks every 100 ms once started; the constructor does not start it.
    /// </summary>
    DispatcherTimer feedbackTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    ActivityLogView outputLog = new()
    {
        IsReadOnly = true,
        BorderThickness = new Thickness(0),
        FontFamily = new FontFamily("Consolas"),
        FontSize = 11,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        ToolTip = "Operations and results for this connection. Passwords and tickets are never logged.",
        Background = Theme.Surface,
        Foreground = Theme.Text
    };
    /// <summary>
    /// Starts with every LogLevel value present, so no level is excluded until the user changes the
    /// set.
    /// </summary>
    HashSet<LogLevel> logLevels = Enum.GetValues<LogLevel>().ToHashSet();
    TextBox logSearch = new() { Width = 150, ToolTip = "Filter log text", Margin = new Thickness(8, 0, 8, 0) };
    ContextMenu logFilterMenu = new();
    Button logFilterButton = new();
    TabControl rightTabs = new() { Margin = new Thickness(0) };
    /// <summary>
    /// The right pane takes three star shares of the width but never shrinks below 360 pixels;
    /// savedRightWidth starts with the same three-star value.
    /// </summary>
    ColumnDefinition rightColumn = new() { Width = new GridLength(3, GridUnitType.Star), MinWidth = 360 };
    GridSplitter paneSplitter = ResizeHandle(false);
    GridLength savedRightWidth = new(3, GridUnitType.Star);
    Dictionary<string, TabItem> panels = new();
    Dictionary<string, MenuItem> panelMenus = new();
    DataGrid workspacePanel = Table();
    Button wholeChange = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 0, 0, 5),
        ToolTip = "Select the whole changelist. Submit will initially include every file."
    };
    string selectionSurface = "files";
    Image serverImage = new()
    {
        Width = 20,
        Height = 20,
        Stretch = Stretch.Uniform,
        Margin = new Thickness(8, 2, 6, 5),
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
        Focusable = false
    };
    /// <summary>
    /// Uses ordinal comparison, so entries that differ only in letter case are kept as distinct
    /// members.
    /// </summary>
    HashSet<string> treeSelection = new(StringComparer.Ordinal);
    TextBlock treeSelectionInfo = new() { Margin = new Thickness(5, 8, 5, 8), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Both this array and savedTreePrimary hold exactly two slots, each starting empty; the
    /// selection sets compare ordinally like treeSelection.
    /// </summary>
    HashSet<string>[] savedTreeSelections = { new(StringComparer.Ordinal), new(StringComparer.Ordinal) };
    string[] savedTreePrimary = { "", "" };
    /// <summary>
    /// Ticks every two seconds once started; the Closed handler stops it.
    /// </summary>
    DispatcherTimer watchTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Both timestamps start at DateTime.MinValue, which is earlier than any real time, so a
    /// comparison against the current time finds them already passed.
    /// </summary>
    DateTime nextServerRefresh = DateTime.MinValue;
    DateTime retryAfter = DateTime.MinValue;
    string knownRemoteState = "";
    ComboBox workspaceUserFilter = new() { Width = 160, DisplayMemberPath = "Label", IsTextSearchEnabled = true, ToolTip = "Choose a user. Type a name to jump to it." };
    ComboBox workspaceNameFilter = new() { Width = 190, DisplayMemberPath = "Label", IsTextSearchEnabled = true, ToolTip = "Choose a workspace. Type a name to jump to it." };
    CheckBox workspaceDevice = new() { Content = "This computer", IsChecked = false, Margin = new Thickness(0, 0, 12, 0) };
    CheckBox workspaceArchived = new() { Content = "Archived", IsChecked = false };
    Button workspacePicker = new()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Margin = new Thickness(8, 2, 2, 5),
        BorderThickness = new Thickness(1),
        BorderBrush = Theme.Border,
        Background = Theme.Hover,
        Padding = new Thickness(8, 3, 8, 3),
        ToolTip = "Find, switch, create or edit workspaces. Alt+Down opens the menu."
    };
    ContextMenu workspacePickerMenu = new();
    MenuItem recentWorkspaceMenu = new() { Header = "Switch workspace", ToolTip = "Your workspaces across all accessible repositories." };

    /// <summary>
    /// Every parameter is optional; autoConnect decides whether RestoreConnection is scheduled for
    /// Loaded and whether the connecting indicator may replace the login form.
    /// </summary>
    public MainWindow(
        string? initialServer = null,
        Preferences? userPreferences = null,
        bool autoConnect = true,
        string? initialUser = null,
        bool reuseSavedConnection = false,
        string? initialWorkspace = null)
    {
        explicitConnection = reuseSavedConnection;
        restoreWorkspace = initialWorkspace;
        // Preferences are read from storage only when the caller passes none.
        preferences = userPreferences ?? Preferences.Load();
        Icon = Brand.Source;
        Title = "Mirara — Source Control";
        Width = 1280; Height = 840; MinWidth = 1000; MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(246, 248, 245));
        FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
        Style button = new(typeof(Button));
        button.Setters.Add(new Setter(ContentControl.PaddingProperty, new Thickness(9, 4, 9, 4)));
        button.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 7, 0)));
        // Every styled button gets a tooltip derived from its own Content through the ButtonHelp
        // converter, so buttons need no individually written tooltips.
        button.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("Content") { RelativeSource = RelativeSource.Self, Converter = new ButtonHelp() }));
        // Tooltips still appear on disabled buttons, so a greyed-out command can still show its
        // help text.
        button.Setters.Add(new Setter(ToolTipService.ShowOnDisabledProperty, true));
        // The tooltip appears after 400 ms and stays up for 20 seconds.
        button.Setters.Add(new Setter(ToolTipService.InitialShowDelayProperty, 400));
        button.Setters.Add(new Setter(ToolTipService.ShowDurationProperty, 20_000));
        Resources.Add(typeof(Button), button);
        // The same style is also placed in application resources when an Application exists, so
        // buttons outside this window pick it up; the null check covers hosting without one.
        if (Application.Current is not null) Application.Current.Resources[typeof(Button)] = button;
        Style text = new(typeof(TextBox));
        text.Setters.Add(new Setter(ContentControl.PaddingProperty, new Thickness(8, 5, 8, 5)));
        Resources.Add(typeof(TextBox), text);
        Content = layout;

        // The shell is built before the layers are added. All three children share the grid's
        // single cell, and later children draw on top, so the startup layer covers login, which
        // covers the shell.
        BuildShell();
        login = BuildLogin();
        layout.Children.Add(shell);
        layout.Children.Add(login);
        layout.Children.Add(BuildStartup());
        // The shell stays hidden until a connection succeeds, leaving the login or connecting view
        // visible.
        shell.Visibility = Visibility.Collapsed;
        // && binds tighter than ||, so this reads reuseSavedConnection || (ReconnectOnStartup &&
        // Server != ""). For example, with autoConnect true, reuse false, ReconnectOnStartup true
        // and no saved server, the login form stays visible.
        if (autoConnect && (reuseSavedConnection || preferences.ReconnectOnStartup && preferences.Server != ""))
        {
            login.Visibility = Visibility.Collapsed;
            connecting.Visibility = Visibility.Visible;
        }
        InitializeOperationFeedback();
        InitializeSelectionFocus();
        pending.SelectionChanged += (_, _) =>
        {
            // Selection changes raised while the pending list is being rebuilt are ignored, so the
            // file list is not re-rendered for a transient selection.
            if (rebuildingPending)
                return;
            // The previous changelist's staged selection is cleared before its files are replaced,
            // so no stale rows remain selected.
            staged.UnselectAll();
            RenderPendingFiles();
            RefreshCommands();
        };
        filter.TextChanged += (_, _) => RenderSearch();
        if (initialServer is not null) server.Text = initialServer;
        if (initialUser is not null) username.Text = initialUser;
        if (autoConnect)
            Loaded += async (_, _) => await RestoreConnection();
        SetupShortcutsAndContext();
        ApplyAppearance();
        InitializeWatching();
        // The handler is kept in a local so the same delegate can be detached on Closed; a static
        // SystemEvents subscription would otherwise keep the window reachable after closing.
        UserPreferenceChangedEventHandler systemThemeChanged = (_, _) =>
        {
            if (preferences.Theme == "System")
                Dispatcher.BeginInvoke(ApplyAppearance);
        };
        SystemEvents.UserPreferenceChanged += systemThemeChanged;
        Closed += (_, _) => SystemEvents.UserPreferenceChanged -= systemThemeChanged;
        Closing += (_, e) =>
        {
            // Closing is refused while an operation runs, and the status line explains why.
            if (busy)
            {
                e.Cancel = true;
                status.Text = "Wait for the current transfer or submit to finish before closing.";
            }
        };
        // Cleanup on close: followed history is cleared, watching stops, and the local and API
        // objects are disposed when they exist, since either may still be null if no connection
        // was made.
        Closed += (_, _) => { ClearFollowingHistory(); watchTimer.Stop(); StopWatching(); local?.Dispose(); api?.Dispose(); };
    }

    /// <summary>
    /// Read-only, full-row grids with extended multi-row selection and no add or delete rows;
    /// columns are added separately, for example through Column.
    /// </summary>
    static DataGrid Table() => new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        SelectionMode = DataGridSelectionMode.Extended,
        SelectionUnit = DataGridSelectionUnit.FullRow,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        GridLinesVisibility = DataGridGridLinesVisibility.None,
        BorderBrush = Theme.Border,
        RowHeight = 21,
        Background = Theme.Surface
    };

    /// <summary>
    /// A negative width, the default, gives the column one star share of the remaining space;
    /// otherwise the width is fixed in pixels. For example, a width of 80 gives an 80-pixel column,
    /// while omitting it gives 1*.
    /// </summary>
    static void Column(DataGrid grid, string label, string binding, double width = -1) => grid.Columns.Add(new DataGridTextColumn
    {
        Header = label,
        Binding = new Binding(binding),
        Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width)
    });

    static TextBlock Heading(string text, double size = 18) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = FontWeights.SemiBold,
        Foreground = Green,
        Margin = new Thickness(0, 0, 0, 10)
    };

/// <summary>
/// Runs one operation at a time: if another is in progress or an update handoff is set, the call
/// returns at once without queueing or running the action.
/// </summary>
async Task Run(Func<Task> action, string? label = null)
    {
        // The outcome stays Message unless a catch block raises it to Warning or Error; it sets
        // the level of the single log entry written in finally.
        LogLevel outcome = LogLevel.Message;
        if (busy || updateHandoff) return;
        busy = true;
        RefreshCommands();
        SetOperationControls(true);
        login.IsEnabled = false;
        status.Text = "Working…";
    // Each operation gets a fresh cancellation source whose token is passed to the API client, so
    // its requests can be cancelled.
    operationCancellation = new CancellationTokenSource();
    if (api is not null)
    {
        api.Cancellation = operationCancellation.Token;
    }
    BeginOperationFeedback();
    try
        {
            await action();
            // "Ready" replaces the placeholder only if the action did not set a status of its own.
            if (status.Text == "Working…") status.Text = "Ready";
            loginError.Text = "";
        }
        catch (OperationCanceledException)
        {
            outcome = LogLevel.Warning;
            status.Text = "Operation cancelled or timed out. Completed server writes remain committed; refresh before retrying a submit.";
            loginError.Text = status.Text;
        }
        catch (Exception ex)
        {
            // A 409 Conflict is logged as a warning; every other failure is logged as an error.
            outcome = ex is ApiException { Status: HttpStatusCode.Conflict } ? LogLevel.Warning : LogLevel.Error;
            // Unreachable servers get a connection hint, 403 responses name the operation, the
            // user and, when one is set, the workspace, and other errors show their own message.
            // For example, a denied submit with no workspace reads "Could not submit for user U."
            // followed by the administrator hint.
            var message = ex is HttpRequestException ? "Cannot reach the server. Check its address and that Mirara Server is running." : ex is ApiException { Status: HttpStatusCode.Forbidden } access ? $"Could not {access.Operation} for user {api?.Username ?? username.Text}" + (WorkspaceName == "" ? "." : $" in workspace {WorkspaceName}.") + "\n\nAn administrator can review the account's access rules and license in Administration." : ex.Message;
            status.Text = message;
            loginError.Text = message;
            // A dialog appears only once the shell is visible; on the login screen the message
            // appears only in the login error text.
            if (shell.Visibility == Visibility.Visible)
                Notice.Show(this, message, ex is ApiException { Status: HttpStatusCode.Forbidden } ? "Access denied" : "Unable to complete action", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The final status text is logged, so success records either "Ready" or the action's
            // own status.
            AddLog(outcome, status.Text);
            // The client's token is reset before the source is disposed, so later requests made
            // outside Run are not bound to a disposed source.
            if (api is not null) api.Cancellation = CancellationToken.None;
            operationCancellation.Dispose();
            operationCancellation = null;
            EndOperationFeedback();
            busy = false;
            SetOperationControls(false);
            login.IsEnabled = true;
            RefreshCommands();
            // A prepared update starts only after the operation has finished and controls are
            // re-enabled.
            if (pendingUpdate is not null) StartPreparedUpdate();
        }
    }

    /// <summary>
    /// The title serves as both the visible label and the automation name read by assistive tools;
    /// the button's command comes from BindCommand.
    /// </summary>
    Button Action(string title, Func<Task> action, bool track = true, WorkspaceCommand? kind = null)
    {
        var control = new Button { Content = title };
        AutomationProperties.SetName(control, title);
        control.Command = BindCommand(control, title, action, kind);
        return control;
    }
}
