/*
 * Types the records workspace declares fields of but never reads or writes: remembered query and
 * record pages, the query scheduler, an imported API key, the application choices and their combo
 * boxes, and a Steam access request. Nothing in the launcher calls a member on them, so they hold
 * none. (PartyRoster and PatchNote come with the lobby session and the notes.)
 */
namespace SelreRa
{
    internal sealed class QueryPageMemory { }
    internal sealed class RecordPageMemory { }
    internal sealed class QueryScheduler { }
    internal sealed class ApiKeyMemory { }
    internal sealed class LauncherApplicationChoice { }
    internal sealed class CipherSteamAccessRequest { }
    internal sealed class LauncherComboBox : System.Windows.Controls.ComboBox { }
}
