/*
 * Types the records workspace declares fields of but never reads or writes: remembered query and
 * record pages, the query scheduler, an imported API key, party rosters, patch notes, the
 * application choices and their combo boxes, and a Steam access request. Nothing in the launcher
 * calls a member on them, so they hold none.
 */
namespace SelreRa
{
    internal sealed class QueryPageMemory { }
    internal sealed class RecordPageMemory { }
    internal sealed class QueryScheduler { }
    internal sealed class ApiKeyMemory { }
    internal sealed class PartyRoster { }
    internal sealed class PatchNote { }
    internal sealed class LauncherApplicationChoice { }
    internal sealed class CipherSteamAccessRequest { }
    internal sealed class LauncherComboBox : System.Windows.Controls.ComboBox { }
}
