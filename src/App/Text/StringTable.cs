// Stand-in for the program's hidden string table: the real strings stay hidden, so each member
// returns its own name.
namespace App.Text
{
    /// <summary>
    /// Each member returns its own identifier as a string through nameof. The value is fixed when
    /// the code is compiled, so renaming a member changes what it returns, and callers that compare
    /// against these strings must be renamed with it.
    /// </summary>
    internal static class StringTable
    {
        /// <summary>
        /// The three AltJobGuide members return different strings, so a guide assembled from them
        /// keeps its lines apart.
        /// </summary>
        internal static string AltJobGuide1() => nameof(AltJobGuide1);
        internal static string AltJobGuide2() => nameof(AltJobGuide2);
        internal static string AltJobGuide3() => nameof(AltJobGuide3);
        internal static string AltJobPageName() => nameof(AltJobPageName);
        internal static string EditorTag() => nameof(EditorTag);
        internal static string FlowPanelName() => nameof(FlowPanelName);
        internal static string FontFamily() => nameof(FontFamily);
        /// <summary>
        /// nameof keeps the exact case of a name, so GH and Gh return different strings, as do GI
        /// and Gi.
        /// </summary>
        internal static string GH() => nameof(GH);
        internal static string GI() => nameof(GI);
        /// <summary>
        /// The number is part of the returned text; GetString61 returns "GetString61".
        /// </summary>
        internal static string GetString61() => nameof(GetString61);
        /// <summary>
        /// Gg, Gh and Gi each return their own two-letter name, and C# treats names that differ
        /// only in case as different members.
        /// </summary>
        internal static string Gg() => nameof(Gg);
        internal static string Gh() => nameof(Gh);
        internal static string Gi() => nameof(Gi);
        internal static string InfoHeader() => nameof(InfoHeader);
        internal static string InfoPageHeader() => nameof(InfoPageHeader);
        internal static string InfoPageName() => nameof(InfoPageName);
        internal static string InfoRowNamePrefix() => nameof(InfoRowNamePrefix);
        /// <summary>
        /// JobGuide1 to JobGuide3 and JobGuideLast return four different strings.
        /// </summary>
        internal static string JobGuide1() => nameof(JobGuide1);
        internal static string JobGuide2() => nameof(JobGuide2);
        internal static string JobGuide3() => nameof(JobGuide3);
        internal static string JobGuideLast() => nameof(JobGuideLast);
        internal static string JobPageName() => nameof(JobPageName);
        internal static string LoadLogDirectoryName() => nameof(LoadLogDirectoryName);
        /// <summary>
        /// Each LoadString member returns its full name, number included, so no two of them return
        /// the same text.
        /// </summary>
        internal static string LoadString405() => nameof(LoadString405);
        internal static string LoadString406() => nameof(LoadString406);
        internal static string LoadString407() => nameof(LoadString407);
        internal static string LoadString408() => nameof(LoadString408);
        internal static string LoadString409() => nameof(LoadString409);
        internal static string LoadString410() => nameof(LoadString410);
        internal static string LoadString411() => nameof(LoadString411);
        internal static string LoadString412() => nameof(LoadString412);
        internal static string LoadString413() => nameof(LoadString413);
        internal static string LoadString557() => nameof(LoadString557);
        internal static string LoadString619() => nameof(LoadString619);
        internal static string LoadString620() => nameof(LoadString620);
        internal static string LoadString621() => nameof(LoadString621);
        internal static string LoadString622() => nameof(LoadString622);
        internal static string LoadString623() => nameof(LoadString623);
        internal static string LoadString624() => nameof(LoadString624);
        internal static string LoadString625() => nameof(LoadString625);
        internal static string LoadString626() => nameof(LoadString626);
        internal static string LoadString639() => nameof(LoadString639);
        internal static string LoadString640() => nameof(LoadString640);
        internal static string LoadString641() => nameof(LoadString641);
        internal static string LoadString642() => nameof(LoadString642);
        internal static string LoadString643() => nameof(LoadString643);
        internal static string ModePageName() => nameof(ModePageName);
        internal static string ModeSectionHeader() => nameof(ModeSectionHeader);
        internal static string RowNamePrefix() => nameof(RowNamePrefix);
        internal static string SectionHeader() => nameof(SectionHeader);
        /// <summary>
        /// aE and ae are two members whose names, and so whose results, differ only in case.
        /// </summary>
        internal static string aE() => nameof(aE);
        internal static string aJ() => nameof(aJ);
        internal static string ae() => nameof(ae);
        internal static string ag() => nameof(ag);
        internal static string ai() => nameof(ai);
        /// <summary>
        /// A one-letter member also returns just its own name, here "l".
        /// </summary>
        internal static string l() => nameof(l);
    }
}
