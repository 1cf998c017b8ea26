using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace CutsceneFileValidator.Tests
{
    /// <summary>
    /// Each test lays out a tree in a temporary folder and starts the built program on it under
    /// Mono, as a user does; the program's maps are static, so each test has its own process.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        private string Assets => Path.Combine(root, "proj", "assets");
        private string Settings => Path.Combine(root, "tools", "etc", "config", "cutscene", "dev");

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(Assets, "cuts", "!!Cutlists"));
            Directory.CreateDirectory(Settings);
            File.WriteAllText(Path.Combine(Settings, "excludedscenes.txt"), "");
            File.WriteAllText(Path.Combine(Settings, "missionoverload.xml"), "<MissionOverloads/>");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void Zip(string mission, string scene)
        {
            string folder = Path.Combine(Assets, "export", "anim", "cutscene", mission);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, scene + ".icd.zip"), "");
        }

        private string RpfPath(string platform, string mission)
        {
            string folder = Path.Combine(Assets, "non_final", "build", "dev", platform, "anim", "cutscene");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, String.Format("cuts_{0}.rpf", mission));
        }

        /// <summary>
        /// Writes the mission's archive for all six platforms, holding a .cut for each name given.
        /// </summary>
        private void Rpf(string mission, params string[] cuts)
        {
            foreach (string platform in new[] { "pc", "ps3", "x64", "xbox360", "ps4", "xboxone" })
            {
                using (ZipArchive archive = ZipFile.Open(RpfPath(platform, mission), ZipArchiveMode.Create))
                {
                    foreach (string cut in cuts)
                    {
                        archive.CreateEntry(cut + ".cut");
                    }
                }
            }
        }

        private void Concat(string name, params string[] scenes)
        {
            string parts = String.Concat(scenes.Select(s => String.Format("<Item><filename>X:\\cuts\\{0}\\data.cutxml</filename></Item>", s)));
            File.WriteAllText(Path.Combine(Assets, "cuts", "!!Cutlists", name + ".concatlist"),
                String.Format("<RexRageCutscenePartFile><path>X:\\cuts\\{0}</path><parts>{1}</parts></RexRageCutscenePartFile>", name, parts));
        }

        /// <summary>
        /// Runs the program, then gives each error as "name in archive" and each reverted zip's
        /// file name, sorted.
        /// </summary>
        private (string[] errors, string[] reverted, string output) Run()
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48", "CutsceneFileValidator.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", exe) { RedirectStandardOutput = true };
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["RS_TOOLSROOT"] = Path.Combine(root, "tools");
            start.Environment["RS_PROJROOT"] = Path.Combine(root, "proj");
            start.Environment["RS_BRANCH"] = "dev";
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                string[] lines = output.Split('\n').Select(l => l.TrimEnd().Replace('\\', '/')).ToArray();
                string[] errors = lines.Where(l => l.StartsWith("'Error: "))
                    .Select(l => String.Format("{0} in {1}", l.Split('\'')[1].Substring(7), Path.GetFileName(l.Split('\'')[3]))).OrderBy(e => e).ToArray();
                string[] reverted = lines.Where(l => l.StartsWith("p4 revert ")).Select(Path.GetFileName).OrderBy(r => r).ToArray();
                return (errors, reverted, output);
            }
        }

        private static string[] Times(int count, params string[] items)
        {
            return items.SelectMany(i => Enumerable.Repeat(i, count)).ToArray();
        }

        [Fact]
        public void LooseSceneMissingFromArchiveIsReportedAndReverted()
        {
            Zip("m1", "found");
            Zip("m1", "lost");
            Rpf("m1", "found");
            var run = Run();
            Assert.Equal(Times(6, "lost in cuts_m1.rpf"), run.errors);
            Assert.Equal(Times(6, "lost.icd.zip"), run.reverted);
            Assert.Equal(6, run.output.Split('\n').Count(l => l.StartsWith("Reverting file") && l.EndsWith("lost.icd.zip'")));
        }

        [Fact]
        public void ConcatIsCheckedInEachMissionOfItsPartsAndRevertsAllParts()
        {
            Zip("m1", "a");
            Zip("m2", "b");
            Concat("joined", "a", "b");
            Rpf("m1", "a");
            Rpf("m2", "b");
            var run = Run();
            Assert.Equal(Times(6, "joined in cuts_m1.rpf", "joined in cuts_m2.rpf"), run.errors);
            Assert.Equal(Times(12, "a.icd.zip", "b.icd.zip"), run.reverted);
        }

        [Fact]
        public void OverloadedConcatIsCheckedOnlyInItsNamedMission()
        {
            Zip("m1", "a");
            Zip("m2", "b");
            Concat("joined", "a", "b");
            Rpf("m1", "a");
            Rpf("m2", "b");
            File.WriteAllText(Path.Combine(Settings, "missionoverload.xml"), "<MissionOverloads><RPFOverload name=\"Joined\" mission=\"M2\"/></MissionOverloads>");
            Assert.Equal(Times(6, "joined in cuts_m2.rpf"), Run().errors);
        }

        [Fact]
        public void MissingOrUnreadableArchiveIsReportedAndNothingReverted()
        {
            Zip("m1", "lost");
            File.WriteAllText(RpfPath("pc", "m1"), "not an archive");
            var run = Run();
            Assert.Equal(6, run.output.Split('\n').Count(l => l.StartsWith("Error: RPF '") && l.EndsWith("cuts_m1.rpf' does not exist")));
            Assert.Empty(run.errors);
            Assert.Empty(run.reverted);
        }

        [Fact]
        public void ExcludedSceneAndConcatAreSkipped()
        {
            Zip("m1", "intro");
            Zip("m1", "lost");
            Zip("m1", "part");
            Concat("joined", "part");
            Rpf("m1", "part");
            File.WriteAllLines(Path.Combine(Settings, "excludedscenes.txt"), new[] { "INTRO", "joined" });
            var run = Run();
            Assert.Equal(Times(6, "lost in cuts_m1.rpf"), run.errors);
            Assert.Equal(Times(6, "lost.icd.zip"), run.reverted);
        }

        [Fact]
        public void MissionFolderAndZipWithCapitalsAreChecked()
        {
            Zip("Mission3", "lost");
            Rpf("Mission3");
            Zip("mission4", "Outro");
            Rpf("mission4");
            var run = Run();
            Assert.Equal(Times(6, "lost in cuts_Mission3.rpf", "outro in cuts_mission4.rpf"), run.errors);
            Assert.Equal(Times(6, "lost.icd.zip", "Outro.icd.zip"), run.reverted);
        }
    }
}
