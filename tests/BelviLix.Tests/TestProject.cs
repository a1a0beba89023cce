using System;
using System.IO;
using MagiCom;

namespace BelviLix.Tests
{
    internal static class TestProject
    {
        internal static readonly string Folder = Path.GetDirectoryName(typeof(TestProject).Assembly.Location);

        /// <summary>
        /// Loads the example project into the host stand-in and answers the prompts with the lines.
        /// </summary>
        internal static MagiApplication Load(params string[] answers)
        {
            Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
            return MagiApplication.Load(Path.Combine(Folder, "project.xml"));
        }
    }
}
