/*
 * Reads the four-part version and the title attribute of the executing assembly through
 * reflection, and returns an empty title when the attribute is absent.
 */
using System;
using System.Reflection;


namespace CommandLine
{
    public static class AssemblyInfoHelper
    {
        public static string GetVersionString()  // 1.10.10.*
        {
            AssemblyName thisAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName();
            // ToString(4) asks for all four components, including build and revision.
            return thisAssemblyName.Version.ToString(4);
        }

        public static string GetAssemblyTitle()
        {
            bool isTitleDefined = Attribute.IsDefined(System.Reflection.Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));
            string title="";
            if (isTitleDefined)
            {
                AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute));
                if (titleAttribute != null)
                    title = titleAttribute.Title;
            }
            return title;
        }
    }
}
