public partial class BytecodeInterpreter
{
    private enum ElementKind
    {
        /// <summary>
        /// Values are not declared in numeric order; each name spells its own value.
        /// </summary>
        Eight = 8, ThirtyTwo = 0x20, One = 1, Ten = 10, SixtyFour = 0x40, Eleven = 11,
        Four = 4, Sixteen = 0x10, Three = 3, Two = 2, Six = 6, Five = 5,
        Fifteen = 15, Seven = 7, Zero = 0, Nine = 9
    }
}
