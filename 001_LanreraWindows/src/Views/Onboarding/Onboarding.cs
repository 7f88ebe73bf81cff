/*
 * Defines the sign-in providers and the states of an initial mail sync.
 */
namespace Lanrera.Windows.Views.Onboarding;

public enum LoginProvider { Google, Microsoft }

public enum InitialSyncOutcome { Waiting, Completed, Failed, Skipped }
