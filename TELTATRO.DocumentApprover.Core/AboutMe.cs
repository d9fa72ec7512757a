/*
 * Exposes the assembly that contains this code, found through one of its own types.
 */
using System.Reflection;

namespace TELTATRO.DocumentApprover.Core;
public class AboutMe
{
    public static Assembly Assembly =>  typeof(AboutMe).GetTypeInfo().Assembly;
}
