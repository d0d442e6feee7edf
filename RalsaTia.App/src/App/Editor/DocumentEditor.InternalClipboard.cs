using System.Windows.Documents;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using RalsaTia.Core.Formats;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

public sealed partial class DocumentEditor
{
    // ---------------------------------------------------------------- Zwischenablage

    private static (FlowDocument Document, string Text)? _clip;
}
