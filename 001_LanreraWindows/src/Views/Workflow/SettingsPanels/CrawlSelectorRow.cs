/*
 * Carries name and selector strings with setter and delete callbacks; record equality also
 * compares those delegates.
 */
using System;

namespace Lanrera.Windows.Views.Workflow.SettingsPanels;

public sealed record CrawlSelectorRow(string Name, string Selector, Action<string> SetName, Action<string> SetSelector, Action Delete);
