public partial class BytecodeInterpreter
{
    /// <summary>
    /// Describes a callback that takes no arguments and returns nothing.
    /// </summary>
    internal delegate void CachedEntry();
}
