/*
 * Holds the state and event handlers behind several main-window dialogs: a server image editor, a
 * session policy editor, a specifications history browser, and the revert and reconcile review
 * dialogs. Each class keeps its WPF controls, its Api connection and its last server record in
 * public fields assigned from outside, and its handlers recompute which buttons are enabled from
 * those fields. The branding and policy editors raise a working flag before a server call, answer
 * a 409 Conflict by reloading the server's record, and clear the flag in finally so the controls
 * become usable again. The review classes count the included choices and hand the final selection
 * to LocalWorkspace.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Mirara.Core;
using Microsoft.Win32;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text.Json;

using Image = System.Windows.Controls.Image;
using ListView = System.Windows.Controls.ListView;
using Binding = System.Windows.Data.Binding;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;

namespace Mirara.Desktop;

public sealed partial class MainWindow
{
        /// <summary>
        /// Tracks one server image edit: current is the record last read from the server, and while
        /// dirty is true, draft holds the unsaved replacement.
        /// </summary>
        private sealed class BrandingEditor
        {
            public Image preview = null!;
          public bool dirty;
          public ServerBranding current = null!;
          /// <summary>
          /// Null or empty while dirty means the image is to be removed; otherwise it holds image
          /// bytes, with an SVG choice already replaced by the server's PNG conversion.
          /// </summary>
          public byte[]? draft;

          public Button choose = null!;
          public TextBox name = null!;

          /// <summary>
          /// True while BrandingMutation runs, which disables every button.
          /// </summary>
          public bool working;
          public Button save = null!;
          public Button @remove = null!;
          public Button reload = null!;
          public TextBlock message = null!;
          public Api source = null!;
          public StackPanel panel = null!;
          public MainWindow owner = null!;

          public void SetBrandingControls()
          {
                // While dirty, the draft is wrapped with the current version so BrandingSource can
                // show it; otherwise the saved image is shown.
                this.preview.Source = BrandingSource(this.dirty ? new ServerBranding(this.current.Version, this.draft) : this.current);
                this.choose.IsEnabled = !this.working;
                this.save.IsEnabled = !this.working && this.dirty;
                // Remove is offered only when there is an image to remove: the draft while dirty,
                // otherwise the saved PNG. After Remove sets a null draft, this disables the
                // button.
                this.@remove.IsEnabled = !this.working && (this.dirty ? this.draft is { Length: > 0 } : this.current.Png is { Length: > 0 });
                // Reverting only makes sense with unsaved edits.
                this.reload.IsEnabled = !this.working && this.dirty;
          }

          /// <summary>
          /// Runs one server-backed step with the controls locked. On a Conflict, current is
          /// reloaded but draft and dirty are kept, so the preview still shows the user's edit and
          /// the next Save sends the fresh version.
          /// </summary>
          public async Task BrandingMutation(Func<Task> action)
          {
                this.working = true;
                this.SetBrandingControls();
                try
                {
                    await action();
                }
                catch (ApiException exception) when (exception.Status == System.Net.HttpStatusCode.Conflict)
                {
                    // If this reload throws, the exception leaves BrandingMutation after the
                    // finally block runs, because the next catch does not handle exceptions thrown
                    // inside a catch block.
                    this.current = await this.source.Get<ServerBranding>("v1/server/branding");
                    this.message.Text = "Another administrator changed the image. Review your preview and save again, or revert edits to load their image.";
                }
                catch (Exception exception)
                {
                    this.message.Text = exception.Message;
                }
                finally
                {
                    this.working = false;
                    this.SetBrandingControls();
                }
          }

          public async void Choose(object sender, RoutedEventArgs e)
          {
               var picker = new OpenFileDialog
               {
                    Title = "Choose server image",
                    Filter = "Image files|*.png;*.jpg;*.jpeg;*.svg",
                    CheckFileExists = true
               };
               // The dialog's owner falls back to the main window when the panel is not hosted in
               // its own window.
               if (picker.ShowDialog(Window.GetWindow(this.panel) ?? this.owner) != true) return;
               await this.BrandingMutation(async () =>
               {
                    // Workspace folders are readable by every repository member, so an image
                    // inside the open workspace, or the workspace root itself, is refused.
                    if (this.owner.local is { } workspace && (Path.GetFullPath(picker.FileName) + Path.DirectorySeparatorChar).StartsWith(workspace.Root, StringComparison.OrdinalIgnoreCase))
                         throw new IOException("Repository workspace locations are 'public' and readable by all repository members. Choose an image outside that workspace.");
                    using FileStream stream = new(picker.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // The limit is 1,048,576 bytes and is checked before allocating, so the cast
                    // to int below cannot overflow.
                    if (stream.Length > 1_048_576) throw new IOException("Choose an image no larger than 1 MiB.");
                    byte[] bytes = new byte[checked((int)stream.Length)];
                    await stream.ReadExactlyAsync(bytes);
                    if (Path.GetExtension(picker.FileName).Equals(".svg", StringComparison.OrdinalIgnoreCase))
                    {
                         // The server converts the SVG, and its PNG replaces the file bytes, so
                         // the decode and the stored draft below always deal with a raster image.
                         bytes = (await this.source.Post<ServerBranding>("v1/server/branding/preview-svg", new { File = bytes })).Png ?? throw new IOException("SVG conversion returned no image.");
                    }
                    using MemoryStream content = new(bytes, writable: false);
                    // Only the first frame is decoded, to read its size. A file that cannot be
                    // decoded throws here, and BrandingMutation shows the message.
                    var frame = BitmapDecoder.Create(content, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None).Frames[0];
                    // Both limits apply. A 4096×1024 image is exactly 4,194,304 pixels and passes,
                    // while 4096×1025 fails on area even though each side is within 4096. The
                    // product is computed as long.
                    if (frame.PixelWidth > 4096 || frame.PixelHeight > 4096 || (long)frame.PixelWidth * frame.PixelHeight > 4_194_304)
                    {
                         throw new IOException("Image must be at most 4096 pixels per side and 4 megapixels.");
                    }
                    // Cancelling returns without touching draft or dirty, so an earlier unsaved
                    // choice survives.
                    if (MessageBox.Show(Window.GetWindow(this.panel) ?? this.owner, "Use this image for the server icon, login screen, splash screen and welcome page?" + Environment.NewLine + "Repository workspaces are public; do not choose a sensitive file." + Environment.NewLine + picker.FileName, this.owner.Title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                         return;
                    this.draft = bytes;
                    this.dirty = true;
                    this.message.Text = "Image selected. Save to share it with users of this server.";
               });
          }

          public async void Save(object sender, RoutedEventArgs e)
          {
               await this.BrandingMutation(async () =>
               {
                    // The version lets the server refuse a stale write with 409. A null draft asks
                    // it to remove the image.
                    // The server name is saved together with the image.
                    await this.source.Command(HttpMethod.Put, "v1/server/branding", new { this.current.Version, this.draft, name = this.name.Text.Trim() });
                    // Re-reading gives the new version for the next write and the image exactly as
                    // the server stored it.
                    this.current = await this.source.Get<ServerBranding>("v1/server/branding");
                    this.dirty = false;
                    this.draft = null;
                    // The window's own branding is updated only when this editor uses the same Api
                    // instance the window is connected to.
                    if (this.owner.api == this.source) this.owner.ApplyServerBranding(this.current);
                    this.message.Text = this.current.Png is { Length: > 0 } ? "Server image saved. Other connections receive it when they refresh the connection or reconnect." : "Custom server image removed.";
               });
          }

          /// <summary>
          /// Only marks the removal locally. Nothing reaches the server until Save sends the null
          /// draft.
          /// </summary>
          public void Remove(object sender, RoutedEventArgs e)
          {
               this.draft = null;
               this.dirty = true;
               this.message.Text = "Save to remove the custom server image.";
               this.SetBrandingControls();
          }

          /// <summary>
          /// Drops the unsaved image and also restores the name box from the server record.
          /// </summary>
          public async void Discard(object sender, RoutedEventArgs e) => await this.BrandingMutation(async () =>
          {
               this.current = await this.source.Get<ServerBranding>("v1/server/branding");
               this.dirty = false;
               this.draft = null;
               this.name.Text = this.current.Name;
               this.message.Text = "Saved server image loaded.";
          });
        }

        /// <summary>
        /// Edits the session lifetime and the saved sign-in option. A lifetime of 0, sent when
        /// expires is unchecked, means sessions do not expire by time.
        /// </summary>
        private sealed class SessionPolicyEditor
        {
            public TextBox hours = null!;

            public bool working;
          public CheckBox expires = null!;

          public CheckBox saved = null!;
          public SessionPolicy current = null!;

          public Button save = null!;
          public Api source = null!;
          public TextBlock message = null!;

          public void UpdatePolicyControls()
          {
               this.hours.IsEnabled = !this.working && this.expires.IsChecked == true;
               this.expires.IsEnabled = this.saved.IsEnabled = !this.working;
               // With expiry on, hours must parse to a number from 1 to 8760. With expiry off, the
               // text is ignored.
               bool limitValid = this.expires.IsChecked != true || int.TryParse(this.hours.Text, out int selectedHours) && selectedHours is >= 1 and <= 8760;
               // Maps the controls to the lifetime Save would send: unchecked gives 0, unparseable
               // text gives -1. For example, a current value of 24 with "24" typed shows no
               // difference, so Save stays disabled unless the sign-in box changed.
               bool differs = this.saved.IsChecked != this.current.AllowSavedSignIn || (this.expires.IsChecked == true ? int.TryParse(this.hours.Text, out int h) ? h : -1 : 0) != this.current.LifetimeHours;
               this.save.IsEnabled = !this.working && limitValid && differs;
          }

          public void PolicyChanged(object sender, RoutedEventArgs e)
          {
               this.UpdatePolicyControls();
          }

          public void SignInChanged(object sender, RoutedEventArgs e)
          {
               this.UpdatePolicyControls();
          }

          public void HoursChanged(object sender, TextChangedEventArgs e)
          {
               this.UpdatePolicyControls();
          }

          public async void SavePolicy(object sender, RoutedEventArgs e)
          {
               // Re-checks the computed state, so the int.Parse below only sees text that passed
               // the range check.
               if (!this.save.IsEnabled) return;
               this.working = true;
               this.UpdatePolicyControls();
               try
               {
                    await this.source.Command(HttpMethod.Put, "v1/admin/session-policy", new
                    {
                         this.current.Version,
                         LifetimeHours = this.expires.IsChecked == true ? int.Parse(this.hours.Text) : 0,
                         AllowSavedSignIn = this.saved.IsChecked == true
                    });
                    // Reloads to pick up the new version for the next write.
                    this.current = await this.source.GetSessionPolicy();
                    this.source.RememberSession();
                    this.message.Text = "Saved. Expiry counts from now for valid existing sessions and from sign-in for new sessions. Password changes, Sign out and administrator revocation still revoke tickets.";
               }
               catch (ApiException exception) when (exception.Status == System.Net.HttpStatusCode.Conflict)
               {
                    // The checkboxes keep the user's values, so the differs test in
                    // UpdatePolicyControls is recomputed against the newly loaded policy.
                    this.current = await this.source.Get<SessionPolicy>("v1/auth/session-policy");
                    this.message.Text = "Another administrator changed this policy. Review your settings and save again.";
               }
               catch (Exception ex)
               {
                    this.message.Text = ex.Message;
               }
               finally
               {
                    this.working = false;
                    this.UpdatePolicyControls();
               }
          }
        }

        /// <summary>
        /// A loaded history slice: each document's path and text.
        /// </summary>
        private sealed record LoadedHistoryView(LoadedHistoryFile[] Files);
        private sealed record LoadedHistoryFile(string Path, string Content);
        /// <summary>
        /// Runs an action with the panel and its button disabled, reporting failure on the output log.
        /// </summary>
        private async Task WithBusy(FrameworkElement panel, Button button, Func<Task> action)
        {
            // Only ApiException, HttpRequestException and IOException are logged. Any other
            // exception propagates after finally re-enables the panel and the button.
            panel.IsEnabled = button.IsEnabled = false;
            try { await action(); }
            catch (Exception exception) when (exception is ApiException or HttpRequestException or IOException) { AddLog(LogLevel.Error, exception.Message); }
            finally { panel.IsEnabled = button.IsEnabled = true; }
        }
        private sealed partial class SpecificationsBrowser
        {
                public MainWindow owner = null!;
                public Api connection = null!;
                public DockPanel panel = null!;
                public TextBox document = null!;
                public TreeView tree = null!;
                public TextBox selectedPath = null!;
                public Dictionary<string, string> documents = null!;
                public Button refresh = null!;

          /// <summary>
          /// A null response means there is no history slice, and the tree is left as it was.
          /// </summary>
          public async void RefreshHistory(object sender, RoutedEventArgs e) => await this.owner.WithBusy(this.panel, this.refresh, async () =>
          {
               var loaded = await this.connection.Post<LoadedHistoryView?>("v1/history/load", new { });
               if (loaded is null)
               {
                    this.document.Text = "The server is not exposing an active Perforce history slice.";
                    return;
               }
               // ToDictionary throws if two files share a path; WithBusy does not catch that
               // exception.
               this.documents = loaded.Files.ToDictionary(file => file.Path, file => file.Content);
               TreeViewItem? first = null;
               this.tree.Items.Clear();
               // One top-level node is made per distinct first path segment, so "a/b.txt" and
               // "a/c.txt" give a single node "a". The "Loading…" child gives each node an
               // expander.
               foreach (string part in loaded.Files.Select(file => file.Path.Split('/')[0]).Distinct())
               {
                    var node = new TreeViewItem { Header = part, Tag = part, IsExpanded = true };
                    node.Items.Add(new TreeViewItem { Header = "Loading…" });
                    this.tree.Items.Add(node);
                    first ??= node;
               }
               // Selecting the first node raises NodeSelected, which fills the path and document
               // boxes.
               if (first is not null) first.IsSelected = true;
          });

          public void NodeSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
          {
               var item = (this.tree.SelectedItem as TreeViewItem)?.Tag as string;
               // With nothing selected, the path box shows "//spec/" alone.
               this.selectedPath.Text = "//spec/" + item;
               // The tag is looked up as a full path, so text appears only for a file whose path
               // equals the tag. Otherwise the box is emptied.
               this.document.Text = item is null ? "" : this.documents.GetValueOrDefault(item) ?? "";
          }

          public void CopyDocument(object sender, RoutedEventArgs e)
          {
               // An empty document is not copied, so the clipboard keeps its contents.
               if (this.document.Text != "") Clipboard.SetText(this.document.Text);
          }
        }
    private sealed class RevertReview
    {
        public LocalWorkspace workspace = null!;
        public Api connection = null!;
        public string[] paths = null!;
        public Changelist? change;
        public Button go = null!;
        public SubmitChoice[] choices = null!;
        public CheckBox unchanged = null!;
        public Window dialog = null!;

        /// <summary>
        /// The workspace computes the preview against the changelist's id, or null when no
        /// changelist is given.
        /// </summary>
        public Task<RevertFile[]> LoadPreview() => this.workspace.ReviewRevert(this.connection, this.paths, this.change?.Id);

        public void Selection()
        {
            // A choice counts when it is included and, if the unchanged-only box is checked, also
            // unchanged. A null check state counts as unchecked. For example, 5 included with 2
            // unchanged and the box checked gives "Revert 2 files".
            this.go.IsEnabled = this.choices.Any(c => c.Include && (!this.unchanged.IsChecked.GetValueOrDefault() || c.File.Unchanged));
            this.go.Content = "Revert " + this.choices.Count(c => c.Include && (!this.unchanged.IsChecked.GetValueOrDefault() || c.File.Unchanged)) + " files";
        }
        public void NumberChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => this.Selection();
        public void Toggled(object sender, RoutedEventArgs e) => this.Selection();
        public void OnlyChanged(object sender, RoutedEventArgs e) => this.Selection();
        public void Accept(object sender, RoutedEventArgs e) => this.dialog.DialogResult = true;

        public HashSet<string> selected = null!;
        public bool only;
        public RevertFile[] files = null!;
        public bool removeAdded, deleteLocal;
        public bool Explicit(RevertFile f) => this.selected.Contains(f.Path);
        /// <summary>
        /// When only is false, every file passes. When it is true, only unchanged files pass.
        /// </summary>
        public bool AllNew(RevertFile f) => !this.only || f.Unchanged;
        /// <summary>
        /// Passes the file list and the three flags as they stand, so callers set files, only,
        /// removeAdded and deleteLocal first.
        /// </summary>
        public Task<RevertResult[]> Revert() => this.workspace.ApplyRevert(this.connection, this.files, this.only, this.removeAdded, this.deleteLocal);
    }

    private sealed partial class ReconcileReview
    {
  public LocalWorkspace workspace = null!; public MainWindow owner = null!; public string name = ""; public ReconcileChoice[] choices = null!;
  public TextBlock count = null!; public Button apply = null!; public Window dialog = null!; public Changelist change = null!; public ReconcileItem[] selected = null!;

  /// <summary>
  /// Asks the server for the status of the named workspace and lets the local workspace turn it
  /// into reconcile items. The api field must be non-null here.
  /// </summary>
  public async Task<List<ReconcileItem>> Scan()
  {return workspace.Reconcile(await owner.api!.Status(name));}
  public void IncludeAll(object sender,RoutedEventArgs e)
  {foreach(var choice in choices)choice.Include=true;}
  public void ExcludeAll(object sender,RoutedEventArgs e)
  {foreach(var choice in choices)choice.Include=false;}
        public void Selection()
        {
            var selected = this.choices.Where(c => c.Include).ToArray();
            // For example, 3 of 10 included, with two adds and one delete, reads "3 of 10 files ·
            // 2 add · 0 edit · 1 delete".
            this.count.Text = $"{selected.Length} of {this.choices.Length} files · {selected.Count(c => c.Action == "add")} add · {selected.Count(c => c.Action == "edit")} edit · {selected.Count(c => c.Action == "delete")} delete";
            this.apply.IsEnabled = selected.Length > 0;
        }
        public void NumberChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => this.Selection();
        public void Accept(object sender, RoutedEventArgs e) => this.dialog.DialogResult = true;

        /// <summary>
        /// Applies the items in selected, which callers assign, not the Include flags in choices.
        /// </summary>
        public Task Apply() => this.workspace.ApplyReconcile(this.owner.api, this.change, this.selected);
    }
}
