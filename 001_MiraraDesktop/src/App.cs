using System.Windows;
using Mirara.Core;

namespace Mirara.Desktop;

/// <summary>
/// Declares no members; all behaviour is inherited from Application.
/// </summary>
public sealed class App : Application
{
}
