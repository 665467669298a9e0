using Example;
using System;
using System.IO;
using Xunit;

// Harmony patches and the plug-in's statics are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogicalExperience.Tests
{
    /// <summary>
    /// Loads the plug-in as the example does, in a fresh working directory (so a fresh config
    /// file), and destroys it after the test.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = Console.Out;
        private readonly string _directory = Directory.CreateTempSubdirectory("logical-experience").FullName;
        protected readonly Host Host;

        protected HostTest()
        {
            Directory.SetCurrentDirectory(_directory);
            Console.SetOut(_output);
            Host = new Host();
            // Lets the once-a-second windows of the test before pass; the config watcher counts it.
            Host.Run("wait 2");
        }

        protected string Output => _output.ToString();

        protected void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
        }

        /// <summary>All XP the skill holds: each level's requirement plus the accumulator.</summary>
        protected float Xp(string skillType)
        {
            Skills.Skill skill = Host.Skill(skillType);
            float total = skill.m_accumulator;
            for (int level = 0; level < skill.m_level; level++) total += new Skills.Skill { m_level = level }.GetNextLevelRequirement();
            return total;
        }

        public void Dispose()
        {
            Host.Dispose();
            Console.SetOut(_console);
            Directory.Delete(_directory, true);
        }
    }
}
