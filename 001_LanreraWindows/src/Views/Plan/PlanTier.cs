/*
 * Enumerates the subscription plan levels an account can hold.
 */
namespace Lanrera.Windows.Views.Plan;

public enum PlanTier { Free, Pro, Lifetime, Team }
