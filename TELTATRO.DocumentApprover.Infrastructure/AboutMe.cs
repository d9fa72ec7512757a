/*
 * Declares an empty internal class with no members or behavior.
 */
namespace TELTATRO.DocumentApprover.Infrastructure
{
    class AboutMe
    {
    }
}
