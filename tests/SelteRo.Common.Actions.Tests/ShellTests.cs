/*
 * Run Shell.ExecuteCmdLine through the workflow with PATH pointing first at a stubs folder, so the
 * cmd.exe it starts is the one found there. The test checks that the command's tokens are applied
 * and its output lands in the token. A non-zero exit must raise InternalException and put the
 * error text in the token.
 */
using System;
using System.IO;
using PlantAnApp.Exceptions;
using PlantAnApp.Lib.Helpers.Types;
using Xunit;
using static SelteRo.Common.Actions.Tests.Workflow;

namespace SelteRo.Common.Actions.Tests
{
    public class ShellTests
    {
        /// <summary>
        /// stubs/ holds the stand-in for cmd.exe; it goes first on PATH.
        /// </summary>
        static ShellTests()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until one of them holds stubs/cmd.exe.
            while (!File.Exists(Path.Combine(dir, "stubs", "cmd.exe")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void ExecuteCmdLinePutsTheOutputIntoTheToken()
        {
            var context = new ActionContext();
            context["Name"] = "Ada";
            Run(context, new[] { Action("Shell.ExecuteCmdLine", new { Command = "echo hello [Name]", OutputTokenName = "Out" }) });
            Assert.Equal("hello Ada\n", context["Out"].ToString());

            var ex = Assert.Throws<InternalException>(() => Run(context, new[] { Action("Shell.ExecuteCmdLine", new { Command = "cat /no/such/file", OutputTokenName = "Out" }) }));
            // The message joins the exit code and the command's error output.
            Assert.Equal("cmd.exe ended with exit code 1: cat: /no/such/file: No such file or directory", ex.Message);
            Assert.Equal("Command line execution error:\n" + ex.Message, context["Out"].ToString());
        }
    }
}
