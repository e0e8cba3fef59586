using System.Windows;
using System.Windows.Controls;

using Mirara.Core;

namespace Mirara.Desktop;

sealed partial class ReconcileDialog
{
  LocalWorkspace workspace; MainWindow main; string name; MainWindow.ReconcileChoice[] choices;
  TextBlock count; Button apply; Window dialog; Changelist change; ReconcileItem[] selected;

  async Task<List<ReconcileItem>> Scan()
  {var local=workspace;return local.Reconcile(await main.api.Status(name));}
  void IncludeAll(object sender,RoutedEventArgs e)
  {foreach(var choice in choices)choice.Include=true;}
  void ExcludeAll(object sender,RoutedEventArgs e)
  {foreach(var choice in choices)choice.Include=false;}
}
