/*
 * Gathers the localized strings for the Crew tab as static properties so markup and code-behind
 * read them from one place. Each getter calls AppCopy.L on every read rather than storing the
 * text. Keys come from several groups (crew, agent, common, wfc).
 */
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.Crew;

/// <summary>Crew 탭이 쓰는 기존 Resources/Strings 키(agent.* 재사용) — xaml x:Static/x:Uid 와 code-behind 가 같은 한 곳.</summary>
public static class CrewCopy
{
    public static string SidebarTitle => AppCopy.L("crew.sidebarTitle");
    public static string NewTooltip => AppCopy.L("crew.newTooltip");
    public static string SelectPrompt => AppCopy.L("crew.selectPrompt");
    public static string EmptyDesc => AppCopy.L("crew.emptyDesc");
    public static string CreateNew => AppCopy.L("crew.createNew");
    public static string CrewSettings => AppCopy.L("crew.crewSettings");
    public static string NoDocuments => AppCopy.L("agent.noDocuments");
    public static string SelectDocument => AppCopy.L("agent.selectDocument");
    public static string Pin => AppCopy.L("agent.pin");
    public static string Unpin => AppCopy.L("agent.unpin");
    public static string Delete => AppCopy.L("common.delete");
    public static string Activate => AppCopy.L("wfc.activate");
    public static string Deactivate => AppCopy.L("wfc.deactivate");
    /// <summary>
    /// The three stat labels map in order to crew.h1, crew.h2 and crew.h3.
    /// </summary>
    public static string StatProcessed => AppCopy.L("crew.h1");
    public static string StatSuggested => AppCopy.L("crew.h2");
    public static string StatApproved => AppCopy.L("crew.h3");
}
