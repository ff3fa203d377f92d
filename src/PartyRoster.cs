/*
 * A remembered party line-up in the records workspace; the workspace only holds references to it.
 */
namespace SelreRa {
    public sealed class PartyRoster {
    }
}
