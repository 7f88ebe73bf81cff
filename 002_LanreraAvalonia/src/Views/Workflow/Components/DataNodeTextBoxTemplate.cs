/*
 * Loads the chip text-box control template from an Avalonia XAML resource dictionary on first read
 * and caches it; later reads return the cached template or null without loading again. A load
 * failure or a missing key is logged as a warning, so callers keep the default template.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Serilog;

namespace Lanrera.Avalonia.Views.Workflow.Components;

/// <summary>이름칩 입력칸 틀(DataNodeTextBox.axaml). 한 번만 읽고, 못 읽으면 null.</summary>
public static class DataNodeTextBoxTemplate
{
    private const string Source = "avares://Lanrera/Views/Workflow/Components/DataNodeTextBox.axaml";
    private static IControlTemplate? _shared;
    private static bool _loaded;
    public static IControlTemplate? Shared
    {
        get
        {
            if (_loaded) return _shared;
            // This is set before loading, so a failed or empty load is not retried on later reads.
            _loaded = true;
            try
            {
                _shared = ((ResourceDictionary)AvaloniaXamlLoader.Load(new Uri(Source)))
                    ["DataNodeTextBoxTemplate"] as IControlTemplate;
                if (_shared is null) Log.Warning("[DataNodeInput] 카드 입력칸 틀이 사전에 없음 — 기본 틀로 계속");
            }
            catch (Exception ex)
            {
                Log.Warning("[DataNodeInput] 카드 입력칸 틀을 못 읽음 — 기본 틀로 계속 · {Error}", ex.GetType().Name);
            }
            return _shared;
        }
    }
}
