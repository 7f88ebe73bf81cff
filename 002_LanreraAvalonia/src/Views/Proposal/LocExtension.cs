using System;
using Avalonia.Markup.Xaml;
using Lanrera.Windows.Insights;

namespace Lanrera.Avalonia.Views.Proposal;

/// <summary>
/// <c>{loc:Loc some.key}</c>: the localized text for a key, the same lookup as the email list's
/// LocConverter.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key) => Key = key;

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider) => InsightLocalizer.L(Key);
}
