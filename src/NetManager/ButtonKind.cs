/*
 * Lists five button kinds, Neutral first, so default(ButtonKind) is Neutral.
 */
namespace NetManager
{
    internal enum ButtonKind { Neutral, Primary, Success, Danger, Warning }
}
