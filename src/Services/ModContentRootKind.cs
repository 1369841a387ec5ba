/*
 * Distinguishes the two roots mod paths resolve under: the Source tree or the Staged tree.
 */
namespace FCModHub.Services;

public enum ModContentRootKind
{
    Source,
    Staged,
}
