using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lanrera.Avalonia.Views.MainUI.Compose;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Serilog;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>The editor bridge calls, body drops, inline images and the recipient suggestion row.</summary>
public partial class EmailSenderView
{
    /// <summary>A comma, semicolon or space ends one typed address.</summary>
    private static readonly char[] RecipientDelimiters = { ',', ';', ' ' };

    /// <summary>The largest picture put into the body (the page's drop limit too).</summary>
    private const long InlineImageMaxBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Calls a function the editor page registers, with string arguments; true only when the page
    /// answers {"ok":true}. A missing bridge, an empty or malformed answer counts as false.
    /// </summary>
    private async Task<bool> InvokeEditorBridgeAsync(string function, string[] args)
    {
        try
        {
            if (!Editor.IsReady) return false;
            var argList = string.Join(",", args.Select(a => JsonSerializer.Serialize(a)));
            var ack = await Editor.EvalStringAsync(
                "(window." + function + " ? window." + function + "(" + argList + ") : JSON.stringify({ok:false,reason:'no_bridge'}))");
            if (string.IsNullOrEmpty(ack)) return false;
            using var doc = JsonDocument.Parse(ack);
            return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sender] 에디터 브리지 호출 실패 fn={Fn}", function);
            return false;
        }
    }

    /// <summary>
    /// Pictures dropped on the body go into it as inline images; other files, and pictures the
    /// editor does not take, become regular attachments.
    /// </summary>
    private async void HandleBodyDropBytesAsync((List<(string Name, string DataUrl)> Items, List<string> Failed) payload)
    {
        if (_vm is null) return;
        foreach (var name in payload.Failed)
            Log.Warning("[Sender/Drop] 드롭 파일을 읽지 못했거나 상한 초과 — 건너뜀: {File}", LogPrivacy.ShapeFiles(new[] { name }));

        var paths = new List<string>();
        foreach (var (name, dataUrl) in payload.Items)
        {
            var bytes = ComposeView.DecodeDataUrl(dataUrl);
            if (bytes is not { Length: > 0 })
            {
                Log.Warning("[Sender/Drop] data:URL 디코딩 실패 — 건너뜀: {File}", LogPrivacy.ShapeFiles(new[] { name }));
                continue;
            }
            if (ImageMime(name) is not null && await InsertInlineImageAsync(bytes, name)) continue;
            if (await ComposeView.WriteDropTempFileAsync(name, bytes) is { } path) paths.Add(path);
        }
        if (paths.Count > 0) _vm.AddAttachmentsFromPaths(paths);
    }

    /// <summary>The page's "insert picture" button: pictures chosen here go into the body.</summary>
    private async void PickInlineImagesAsync()
    {
        if (_vm is null || TopLevel.GetTopLevel(this)?.StorageProvider is not { CanOpen: true } storage) return;
        try
        {
            var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = true,
                FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
            });
            foreach (var file in files)
            {
                if (file.TryGetLocalPath() is not { } path) continue;
                if (new FileInfo(path).Length > InlineImageMaxBytes) { _vm.NotifyInlineImageTooLarge(); continue; }
                var bytes = await File.ReadAllBytesAsync(path);
                if (!await InsertInlineImageAsync(bytes, Path.GetFileName(path), path))
                    _vm.AddAttachmentFromPath(path);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Sender/Inline] 본문 그림 고르기 실패");
        }
    }

    /// <summary>Puts one picture into the editor under a new CID and records it for sending; false when the editor does not take it.</summary>
    private async Task<bool> InsertInlineImageAsync(byte[] data, string name, string? fallbackPath = null)
    {
        if (_vm is null || ImageMime(name) is not { } mime) return false;
        var cid = Guid.NewGuid().ToString("N") + "@lanrera";
        var dataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(data);
        if (!await InvokeEditorBridgeAsync("__lanreraInsertInlineImage", new[] { cid, dataUrl })) return false;
        _vm.AddInlineImage(data, name, cid, fallbackPath);
        return true;
    }

    /// <summary>Pictures the user deleted in the editor leave the send list, checked against the body as it is now.</summary>
    private async void ReconcileInlineDeletedAsync(List<string> contentIDs)
    {
        if (_vm is null) return;
        string? html = null;
        try { html = await GetHtmlAsync(); }
        catch (Exception ex) { Log.Debug("[Sender/Inline] 본문 읽기 실패 code={Code}", ex.GetType().Name); }
        _vm.RemoveInlineAttachmentsAbsentFrom(contentIDs, html);
    }

    /// <summary>The view model's inline remover: takes the picture with this CID out of the editor body.</summary>
    private void RemoveInlineImageFromEditor(string contentID) =>
        _ = InvokeEditorBridgeAsync("__lanreraRemoveInlineImage", new[] { contentID });

    /// <summary>One suggestion row: initial, name and address; a click adds the address to the active field.</summary>
    private Control BuildRecipientSuggestionItem()
    {
        var row = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 4),
        };
        row.Bind(Button.TagProperty, new Binding(nameof(RecipientSuggestion.Email)));
        row.Bind(IsEnabledProperty, new Binding("!" + nameof(RecipientSuggestion.IsAlreadyAdded)));
        row.Bind(Button.BackgroundProperty, new Binding(nameof(RecipientSuggestion.IsHighlighted))
        {
            Converter = new global::Avalonia.Data.Converters.FuncValueConverter<bool, IBrush>(h =>
                h && this.TryFindResource("LanreraSelectionBrush", out var b) && b is IBrush brush ? brush : Brushes.Transparent)
        });
        row.Click += OnSuggestionClick;

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var initial = new TextBlock { Width = 20, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        initial.Bind(TextBlock.TextProperty, new Binding(nameof(RecipientSuggestion.Initial)));
        var name = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        name.Bind(TextBlock.TextProperty, new Binding(nameof(RecipientSuggestion.DisplayName)));
        name.Bind(IsVisibleProperty, new Binding(nameof(RecipientSuggestion.HasDisplayName)));
        var email = new TextBlock { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        email.Bind(TextBlock.TextProperty, new Binding(nameof(RecipientSuggestion.Email)));
        panel.Children.Add(initial);
        panel.Children.Add(name);
        panel.Children.Add(email);
        row.Content = panel;
        return row;
    }

    private static string? ImageMime(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        _ => null,
    };
}
