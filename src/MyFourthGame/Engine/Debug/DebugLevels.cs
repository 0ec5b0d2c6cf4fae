/*
 * Declares logging levels from Disabled (zero, the default) up to Verbose, and a two-member
 * DebugCategory.
 */
namespace MyFourthGame.Engine.Debug
{
    public enum DebugLevel
    {
        Disabled,
        Testing,
        Error,
        Warning,
        Info,
        Verbose
    }

    public enum DebugCategory
    { 
        xxx,
        yyy
    }
}
