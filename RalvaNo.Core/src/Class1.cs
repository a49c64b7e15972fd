/*
 * Declares an empty public class that holds no state and no behavior.
 */
namespace RalvaNo.Core;

public class Class1
{
}
