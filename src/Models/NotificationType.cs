/*
 * Lists the four severity levels a notification can carry, from information to error.
 */
namespace NordaFen.Models;

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error
}
