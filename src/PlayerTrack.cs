/*
 * Holds one track; user files loaded from settings get Builtin -1.
 */
namespace Zalbevel
{
    sealed class PlayerTrack { public string Title, Artist, Path; public int Builtin; public double Duration; }
}
