/*
 * Lists the icon kinds, with None first so that it is the zero default of any unset IconKind.
 */
namespace Ralvaro
{
    public enum IconKind
    {
        None,
        Pen,
        Globe,
        Plug,
        Signal,
        Box,
        DocEye,
        DocDown,
        Card,
        CardSearch,
        Chip,
        CardCheck,
        Stack,
        Power,
        Trash,
        Gear,
        Clock,
        Terminal,
        Shield,
        Key,
        Seal,
        GlobeList,
        Puzzle,
        Database,
        /// <summary>
        /// New kinds appended after Wrench leave the numeric values of the existing members
        /// unchanged.
        /// </summary>
        Wrench
    }
}
