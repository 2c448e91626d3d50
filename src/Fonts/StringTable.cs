// Stand-in for the program's hidden string table: the real strings stay hidden, so each member
// returns its own name.
namespace Fonts
{
    /// <summary>
    /// Forty parameterless static methods, each returning a string equal to its own name through
    /// nameof. The value is fixed when the program is built, so renaming a method also changes the
    /// text its callers receive. Nothing is read, stored or cached, so every call returns the same
    /// string and threads may call at once. The numbers in the names leave gaps, such as from 9 to
    /// 67 and from 128 to 300. Only the methods listed here exist, so a number in a gap has no
    /// method.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// Members are in text order rather than numeric order, so 12 precedes 120 and 2 follows
        /// 128.
        /// </summary>
        internal static string CachedText12() => nameof(CachedText12);
        internal static string CachedText120() => nameof(CachedText120);
        internal static string CachedText122() => nameof(CachedText122);
        internal static string CachedText123() => nameof(CachedText123);
        internal static string CachedText124() => nameof(CachedText124);
        internal static string CachedText125() => nameof(CachedText125);
        internal static string CachedText126() => nameof(CachedText126);
        internal static string CachedText127() => nameof(CachedText127);
        internal static string CachedText128() => nameof(CachedText128);
        internal static string CachedText2() => nameof(CachedText2);
        internal static string CachedText3() => nameof(CachedText3);
        internal static string CachedText300() => nameof(CachedText300);
        internal static string CachedText301() => nameof(CachedText301);
        internal static string CachedText302() => nameof(CachedText302);
        internal static string CachedText303() => nameof(CachedText303);
        internal static string CachedText304() => nameof(CachedText304);
        internal static string CachedText305() => nameof(CachedText305);
        internal static string CachedText306() => nameof(CachedText306);
        internal static string CachedText307() => nameof(CachedText307);
        internal static string CachedText308() => nameof(CachedText308);
        internal static string CachedText330() => nameof(CachedText330);
        internal static string CachedText331() => nameof(CachedText331);
        internal static string CachedText332() => nameof(CachedText332);
        internal static string CachedText333() => nameof(CachedText333);
        internal static string CachedText4() => nameof(CachedText4);
        internal static string CachedText5() => nameof(CachedText5);
        internal static string CachedText6() => nameof(CachedText6);
        internal static string CachedText67() => nameof(CachedText67);
        internal static string CachedText68() => nameof(CachedText68);
        internal static string CachedText69() => nameof(CachedText69);
        internal static string CachedText7() => nameof(CachedText7);
        internal static string CachedText70() => nameof(CachedText70);
        internal static string CachedText71() => nameof(CachedText71);
        internal static string CachedText72() => nameof(CachedText72);
        internal static string CachedText73() => nameof(CachedText73);
        internal static string CachedText74() => nameof(CachedText74);
        internal static string CachedText75() => nameof(CachedText75);
        internal static string CachedText76() => nameof(CachedText76);
        internal static string CachedText8() => nameof(CachedText8);
        internal static string CachedText9() => nameof(CachedText9);
    }
}
