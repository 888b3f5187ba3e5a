/*
 * Declares a public class in the core namespace that has no members and no behavior.
 */
namespace mitaTor.Core;

public class CorePlaceholder
{
}
