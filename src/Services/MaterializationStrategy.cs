/*
 * Ways a catalogue entry can be placed at its destination: already linked, hard link, symbolic
 * link or copy.
 */
namespace FCModHub.Services;

public enum MaterializationStrategy
{
    AlreadyLinked,
    HardLink,
    SymbolicLink,
    Copy,
}
