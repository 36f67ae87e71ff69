/*
 * The licence code's own strings are hidden behind this table, and their wording is not part of
 * this source. They are not decoded or guessed here: each entry returns its own name, so the text
 * shown is the entry's name and the request entries form no request, which leaves every key
 * refused with its own reason.
 */
namespace Strings {
	/// <summary>
	/// The table is static and holds no state, so its entries need no instance or setup before use.
	/// Each one is a parameterless method returning a string literal: calls have no side effects,
	/// and repeated calls return the same interned string. No two entries return equal text.
	/// </summary>
	internal static class StringTable {
		internal static string Text30() => "Text30";
		internal static string Text121() => "Text121";
		internal static string Text122() => "Text122";
		internal static string Text123() => "Text123";
		internal static string Text124() => "Text124";
		internal static string Text125() => "Text125";
		internal static string Text126() => "Text126";
		internal static string Text127() => "Text127";
		internal static string Text128() => "Text128";
		internal static string Text129() => "Text129";
		internal static string Text130() => "Text130";
		internal static string Text131() => "Text131";
		internal static string Text132() => "Text132";
		internal static string Text133() => "Text133";
		internal static string Text134() => "Text134";
		internal static string Text135() => "Text135";
		internal static string Text136() => "Text136";
		internal static string Text137() => "Text137";
		internal static string Text138() => "Text138";
		internal static string Text139() => "Text139";
		internal static string Text140() => "Text140";
		internal static string Text141() => "Text141";
		internal static string Text142() => "Text142";
		internal static string Text143() => "Text143";
		internal static string Text144() => "Text144";
		internal static string Text145() => "Text145";
		internal static string Text146() => "Text146";
		internal static string Text147() => "Text147";
		internal static string Text148() => "Text148";
		internal static string Text149() => "Text149";
		internal static string Text150() => "Text150";
		internal static string Text151() => "Text151";
		internal static string Text152() => "Text152";
		internal static string Text153() => "Text153";
		internal static string Text154() => "Text154";
		internal static string Text155() => "Text155";
		internal static string Text156() => "Text156";
		internal static string Text157() => "Text157";
		internal static string Text158() => "Text158";
		internal static string Text159() => "Text159";
		internal static string Text160() => "Text160";
		internal static string Text161() => "Text161";
		internal static string Text162() => "Text162";
		internal static string Text163() => "Text163";
		internal static string Text164() => "Text164";
		internal static string Text165() => "Text165";
		internal static string Text166() => "Text166";
		internal static string Text167() => "Text167";
		internal static string Text168() => "Text168";
		internal static string Text169() => "Text169";
		internal static string Text170() => "Text170";
		internal static string Text171() => "Text171";
		internal static string Text172() => "Text172";
		internal static string Text173() => "Text173";
		internal static string Text174() => "Text174";
		internal static string Text175() => "Text175";
		internal static string Text176() => "Text176";
		internal static string Text177() => "Text177";
		internal static string Text178() => "Text178";
		internal static string Text179() => "Text179";
		internal static string Text180() => "Text180";
		internal static string Text181() => "Text181";
		internal static string Text182() => "Text182";
		internal static string Text183() => "Text183";
		internal static string Text184() => "Text184";
		internal static string Text185() => "Text185";
		internal static string Text186() => "Text186";
		/// <summary>
		/// The numbering is not contiguous. Text30 stands alone, Text121 to Text186 run without
		/// gaps, and this group continues from Text466 to Text471.
		/// </summary>
		internal static string Text466() => "Text466";
		internal static string Text467() => "Text467";
		internal static string Text468() => "Text468";
		internal static string Text469() => "Text469";
		internal static string Text470() => "Text470";
		internal static string Text471() => "Text471";
	}
}
