/*
 * Reports the seconds elapsed since user input, as a nullable double.
 */
namespace Lanrera.Avalonia.Platform;

public interface IUserInputClock
{
    double? SecondsSinceInput();
}
