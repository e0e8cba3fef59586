/*
 * Immutable record of two string arrays, one of workspace names and one of repository names, for a
 * cleanup plan; record equality compares the array references, not their contents.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using Mirara.Core;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Folder = System.Windows.Forms.FolderBrowserDialog;
using IDataObject = System.Windows.IDataObject;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace Mirara.Desktop;
public record SmokeCleanupPlan(string[] Workspaces, string[] Repositories);
