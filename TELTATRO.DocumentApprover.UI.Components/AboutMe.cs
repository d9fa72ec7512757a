/*
 * Declares an empty internal class with no members or behavior.
 */
namespace TELTATRO.DocumentApprover.UI.Components;
internal class AboutMe{}	
