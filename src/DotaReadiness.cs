/*
 * The records workspace's view of whether Dota 2 is ready. The workspace declares a field of this
 * type and reads nothing from it yet, so the class has no members.
 */
namespace SelreRa {
    sealed class DotaReadiness { }
}
