/*
 * Drives the reading pane without a native engine. Each WindowlessWebViewHost's page is read as a
 * string, and page messages are fed straight into the host. The attachment test swaps the save
 * dialog for a DispatchProxy that answers with a fixed path. It then posts a save message stamped
 * with the pane's own trust token and waits for the file. The sign-out test detaches the view,
 * resets the model for logout and checks the old mail is gone.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Views.MainUI.EmailDetail;
using Lanrera.Windows.Core;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Xunit;
using static Lanrera.Tests.HeadlessSession;

namespace Lanrera.Tests;

/// <summary>
/// The reading pane's page and its messages, without a native web view: the page the pane hands its
/// host, and the messages its buttons post, delivered as the engine delivers them.
/// </summary>
public class P12ReadingPaneTests
{
    /// <summary>The pages the pane handed its web view hosts (headless, no engine shows them).</summary>
    public static string Pages(Visual view) =>
        string.Join("\n", view.GetVisualDescendants().OfType<WindowlessWebViewHost>().Select(h => h.Document));

    [AvaloniaFact]
    public void Saving_an_attachment_from_the_reading_page_writes_the_file_the_user_picks()
    {
        var target = Path.Combine(Path.GetTempPath(), "lanrera-p12-" + Guid.NewGuid().ToString("N"), "minutes.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // The save dialog answers with the target path (the platform's factory, as a desktop platform registers one).
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        // Bind and ToConstant are generic, so reflection closes both over IStorageProviderFactory;
        // the single SavePicker then answers every lookup of the factory.
        var binding = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        binding.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(binding, [new SavePicker(target)]);

        var vm = Service<MainUIViewModel>();
        var view = new EmailDetailView { DataContext = vm };
        var window = Show(view);
        var mail = new EmailEntity
        {
            Id = "p12-attachment", AccountEmail = "p12@example.com", Email = "ann@example.com", Sender = "Ann",
            Subject = "Board minutes", Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
            Body = new EmailBodyEntity
            {
                ImapPlainBody = "The minutes are attached.",
                Attachments = { new EmailAttachmentEntity { Filename = "minutes.txt", MimeType = "text/plain", Data = "Budget approved."u8.ToArray(), Size = 16 } },
            },
        };
        vm.Emails.Add(mail);
        vm.SelectedEmail = mail;
        Settle(window);

        var host = view.GetVisualDescendants().OfType<WindowlessWebViewHost>().First(h => h.Document?.Contains("Board minutes") == true);
        var page = host.Document!;
        Assert.Contains("window.lanreraBridge=B", page);
        Assert.Contains("The minutes are attached.", page);
        // The save call sits in an HTML attribute, so the quotes around the mail id are
        // entity-encoded; idx 0 is the first and only attachment.
        Assert.Contains("lanreraBridge.post({type:'rpAttachment',action:'save',mid:&quot;p12-attachment&quot;,idx:0})", page);

        // The page's bridge stamps each post with the token the pane delivered (rpTrust).
        var trust = (PageMessageTrust)typeof(EmailDetailView).GetField("_pageTrust", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(view)!;
        // The token is issued by the view's own PageMessageTrust, read from its private field, so
        // the message carries what the page's bridge would add.
        host.OnPageMessage(JsonSerializer.Serialize(new { type = "rpAttachment", action = "save", mid = "p12-attachment", idx = 0, tk = trust.IssueToken() }));
        // The loop pumps UI jobs every 20 ms for up to 200 rounds, about four seconds, until the
        // file exists and has content.
        for (var i = 0; i < 200 && !(File.Exists(target) && new FileInfo(target).Length > 0); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }

        Assert.Equal("Budget approved.", File.ReadAllText(target));
        vm.SelectedEmail = null!;
        vm.Emails.Remove(mail);
        window.Close();
    }

    [AvaloniaFact]
    public async Task After_a_sign_out_the_pane_shows_no_mail_of_the_ended_session()
    {
        var vm = Service<MainUIViewModel>();
        var view = new EmailDetailView { DataContext = vm };
        var window = Show(view);
        var mail = new EmailEntity
        {
            Id = "p12-signed-out", AccountEmail = "p12@example.com", Email = "hal@example.com", Sender = "Hal",
            Subject = "Zebra invoice overdue", Timestamp = DateTime.Now, FolderRole = "inbox", InboxType = "Received",
            Body = new EmailBodyEntity { ImapPlainBody = "Please pay the zebra invoice." },
        };
        vm.Emails.Add(mail);
        vm.SelectedEmail = mail;
        Settle(window);
        Assert.Contains("Please pay the zebra invoice.", Pages(view));

        // The user goes to the settings (the mail screen leaves the window) and signs out there; then signs in again.
        window.Content = null;
        Settle(window);
        // The hard reset runs while the view is detached; once the view is back, the wait lasts
        // until the pane has handed over a page again, and that page must not hold the old body.
        vm.ResetForLogout(LogoutResetScope.Hard);
        window.Content = view;
        Settle(window);
        await Until(() => Pages(view).Length > 0);
        Assert.DoesNotContain("Please pay the zebra invoice.", Pages(view));
        window.Close();
    }

    /// <summary>The user's answer to the save dialog: the given path.</summary>
    private sealed class SavePicker(string path) : IStorageProviderFactory
    {
        public IStorageProvider CreateProvider(TopLevel topLevel)
        {
            // The proxy forwards every IStorageProvider member to Answer.Invoke; Path is set after
            // creation because DispatchProxy builds the proxy with no arguments.
            var provider = DispatchProxy.Create<IStorageProvider, Answer>();
            ((Answer)(object)provider).Path = path;
            return provider;
        }
    }

    /// <summary>
    /// Public and unsealed with a parameterless constructor, as DispatchProxy.Create requires of
    /// its proxy type.
    /// </summary>
    public class Answer : DispatchProxy
    {
        public string Path { get; set; } = string.Empty;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // Any member other than the save picker returns a bool: true for the CanSave getter,
            // false for every other name.
            if (method?.Name != nameof(IStorageProvider.SaveFilePickerAsync)) return method?.Name == "get_CanSave";
            // The file object is Avalonia's BclStorageFile over the target, looked up by name in
            // its assembly and built from a FileInfo.
            var file = (IStorageFile)Activator.CreateInstance(
                typeof(IStorageProvider).Assembly.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(Path))!;
            return Task.FromResult<IStorageFile?>(file);
        }
    }
}
