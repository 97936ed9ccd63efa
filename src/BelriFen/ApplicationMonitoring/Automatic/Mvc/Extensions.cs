namespace BelriFen.ApplicationMonitoring.Automatic.Mvc
{
    /// <summary>
    /// Internal class with no members, so it contributes no behavior here.
    /// </summary>
    internal class Extensions
    {
    }
}
