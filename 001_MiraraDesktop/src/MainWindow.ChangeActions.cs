/*
 * Holds the state and handlers behind two modal dialogs: one picks pending files to submit, the
 * other applies or deletes a shelf. Each dialog's change, text and click handlers funnel into its
 * Refresh, which recomputes which buttons are enabled from the current choices. The confirm
 * handlers set DialogResult to true, which closes the window with a positive result.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Mirara.Core;

namespace Mirara.Desktop;

public partial class MainWindow
{
    sealed class SubmitDialog
    {
        public HashSet<string> selected;
        public CheckBox remove;
        public CheckBox revert;
        public Button go;
        public TextBox description;
        public SubmitChoice[] choices;
        public CheckBox unchanged;
        public Window dialog;

        /// <summary>
        /// An empty selection means every file starts included; otherwise only files whose path was
        /// selected start included.
        /// </summary>
        internal SubmitChoice Choice(SubmitFile file) => new(file, selected.Count == 0 || selected.Contains(file.Path));

        internal void Refresh()
        {
            remove.IsEnabled = revert.IsChecked == true;
            // Submitting needs a non-blank description and at least one included file. When the
            // unchanged box is ticked, files marked unchanged no longer count, so a list holding
            // only unchanged files disables the button.
            go.IsEnabled = !string.IsNullOrWhiteSpace(description.Text) && choices.Any(c => c.Include && (unchanged.IsChecked != true || !c.File.Unchanged));
        }

        internal void ChoiceChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

        internal void DescriptionChanged(object sender, TextChangedEventArgs e) => Refresh();

        internal void RevertClicked(object sender, RoutedEventArgs e) => Refresh();

        internal void UnchangedClicked(object sender, RoutedEventArgs e) => Refresh();

        internal void Confirm(object sender, RoutedEventArgs e) => dialog.DialogResult = true;

        /// <summary>
        /// Uses the same test as Refresh, so the files it accepts are exactly the ones that enabled
        /// the submit button.
        /// </summary>
        internal bool Included(SubmitChoice c) => c.Include && (unchanged.IsChecked != true || !c.File.Unchanged);
    }

    sealed class ShelfDialog
    {
        public string shelfId;
        public MainWindow owner;
        public SubmitChoice[] choices;
        public ComboBox shelfPick;
        public ContentControl host;
        public Button go;
        public ComboBox targetPick;
        public Button remove;
        public Window dialog;
        public bool deleteOnly;
        public Shelf chosen;
        public RemoteFile[] shelfStatus;

        internal bool IsChosen(Shelf shelf) => shelf.Id == shelfId;

        static string ShelfOrder(ChangeFile file) => file.Path;

        SubmitChoice ShelfChoice(ChangeFile file) => new(file.Path, true, shelfStatus.FirstOrDefault(f => f.Path == file.Path), file.Action);

        internal bool IsSelected(Changelist change) => change.Id == (owner.pending.SelectedItem as Changelist)?.Id;

        internal void Load()
        {
            choices = shelfPick.SelectedItem is Shelf shelf
                ? shelf.Files.Values.OrderBy(ShelfOrder).Select(ShelfChoice).ToArray()
                : [];
            host.Content = owner.ReviewChecklist(choices);
            foreach (var choice in choices)
                choice.PropertyChanged += ChoiceChanged;
            Refresh();
        }

        internal void ChoiceChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

        internal void Refresh()
        {
            go.IsEnabled = choices.Any(c => c.Include) && targetPick.SelectedItem is Changelist;
            remove.IsEnabled = choices.Any(c => c.Include);
        }

        internal void ShelfChanged(object sender, SelectionChangedEventArgs e) => Load();

        internal void TargetChanged(object sender, SelectionChangedEventArgs e) => Refresh();

        internal void Apply(object sender, RoutedEventArgs e) => dialog.DialogResult = true;

        internal void Delete(object sender, RoutedEventArgs e)
        {
            // Set before DialogResult so the flag already reads true when the dialog closes.
            deleteOnly = true;
            dialog.DialogResult = true;
        }

        /// <summary>
        /// A shelved file is outdated when its base revision differs from the head in shelfStatus,
        /// and the head counts as zero when the path has no entry. For example, base 5 against head
        /// 7 gives true, and so does base 5 with no entry. The path must be in chosen.Files or the
        /// lookup throws.
        /// </summary>
        internal bool Outdated(string path) =>
            chosen.Files[path].BaseRevision != (shelfStatus.SingleOrDefault(f => f.Path == path)?.Head ?? 0);
    }
}
