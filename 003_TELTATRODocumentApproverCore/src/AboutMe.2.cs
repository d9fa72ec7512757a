using System.Reflection;

namespace TELTATRO.DocumentApprover.Core
{
    public class AboutMe
    {
        public static Assembly Assembly => typeof(AboutMe).GetTypeInfo().Assembly;
    }
}
