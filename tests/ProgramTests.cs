/*
 * Each test builds a fake project and tools tree in its own temporary folder, runs the built
 * program over it, and checks the program's output rather than any return values. The helpers Zip,
 * Rpf, Concat and the settings files shape the input; the program reads them through RS_TOOLSROOT,
 * RS_PROJROOT and RS_BRANCH. Errors and Reverted turn the output into sorted lists that can be
 * compared. Every expectation is multiplied by six, because Rpf writes each archive once per
 * platform and the program reports each platform's copy separately.
 */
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
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a fresh folder, and
        /// Dispose removes it.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string assets;
        private readonly string settings;

        public ProgramTests()
        {
            assets = Path.Combine(root, "proj", "assets");
            settings = Path.Combine(root, "tools", "etc", "config", "cutscene", "dev");
            Directory.CreateDirectory(Path.Combine(assets, "cuts", "!!Cutlists"));
            Directory.CreateDirectory(settings);
            // Both settings files start empty: no excluded scenes and no mission overloads. The
            // folder path matches RS_TOOLSROOT plus the "dev" branch that Run sets.
            File.WriteAllText(Path.Combine(settings, "excludedscenes.txt"), "");
            File.WriteAllText(Path.Combine(settings, "missionoverload.xml"), "<MissionOverloads/>");
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private void Zip(string mission, string scene)
        {
            string folder = Path.Combine(assets, "export", "anim", "cutscene", mission);
            Directory.CreateDirectory(folder);
            // The zip is written empty, since these tests depend only on its path, that is, its
            // mission folder and scene name.
            File.WriteAllText(Path.Combine(folder, scene + ".icd.zip"), "");
        }

        private string RpfPath(string platform, string mission)
        {
            string folder = Path.Combine(assets, "non_final", "build", "dev", platform, "anim", "cutscene");
            Directory.CreateDirectory(folder);
            // For example, platform "pc" and mission "m1" give …/dev/pc/anim/cutscene/cuts_m1.rpf.
            // Only that platform's folder is created, so archives never written for other
            // platforms stay missing.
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
                        // If no names are given, the archive is empty, so every loose scene of
                        // that mission counts as missing from it.
                        archive.CreateEntry(cut + ".cut");
                    }
                }
            }
        }

        private void Concat(string name, params string[] scenes)
        {
            // Each part names its scene as the folder that holds data.cutxml. For example, scenes
            // "a" and "b" give X:\cuts\a\data.cutxml and X:\cuts\b\data.cutxml.
            string parts = String.Concat(scenes.Select(s => String.Format("<Item><filename>X:\\cuts\\{0}\\data.cutxml</filename></Item>", s)));
            File.WriteAllText(Path.Combine(assets, "cuts", "!!Cutlists", name + ".concatlist"),
                String.Format("<RexRageCutscenePartFile><path>X:\\cuts\\{0}</path><parts>{1}</parts></RexRageCutscenePartFile>", name, parts));
        }

        private string Run()
        {
            // The path climbs four levels from the test's output folder to reach the program's own
            // build output.
            string exe = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48", "CutsceneFileValidator.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", exe) { RedirectStandardOutput = true };
            // MONO_IOMAP=all makes Mono ignore case in file paths, so mission and scene names that
            // differ only in case still reach the same files.
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["RS_TOOLSROOT"] = Path.Combine(root, "tools");
            start.Environment["RS_PROJROOT"] = Path.Combine(root, "proj");
            start.Environment["RS_BRANCH"] = "dev";
            using (Process process = Process.Start(start))
            {
                // All output is read before waiting for exit, so the child cannot block on a full
                // pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                // Backslashes become slashes so Path.GetFileName can split the paths the program
                // prints.
                return output.Replace('\\', '/');
            }
        }

        private static string[] Lines(string output, string start)
        {
            return output.Split('\n').Where(l => l.StartsWith(start)).ToArray();
        }

        /// <summary>
        /// Each error as "name in archive", sorted.
        /// </summary>
        private static string[] Errors(string output)
        {
            // Splitting on the quote character puts "Error: name" at index 1, and Substring(7)
            // removes "Error: ". Index 3 is the archive path, reduced to its file name. For
            // example, 'Error: lost' … 'x/cuts_m1.rpf' gives "lost in cuts_m1.rpf".
            return Lines(output, "'Error: ").Select(l => String.Format("{0} in {1}", l.Split('\'')[1].Substring(7), Path.GetFileName(l.Split('\'')[3]))).OrderBy(e => e, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// The file name of each zip reverted, sorted.
        /// </summary>
        private static string[] Reverted(string output)
        {
            // Ordinal sorting puts capitals first, so "B.icd.zip" comes before "a.icd.zip".
            return Lines(output, "p4 revert ").Select(Path.GetFileName).OrderBy(r => r, StringComparer.Ordinal).ToArray();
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
            string output = Run();
            // The m1 archive holds only found.cut, so "lost" is reported once for each of the six
            // platforms.
            Assert.Equal(Times(6, "lost in cuts_m1.rpf"), Errors(output));
            Assert.Equal(Times(6, "lost.icd.zip"), Reverted(output));
            Assert.Equal(6, Lines(output, "Reverting file").Count(l => l.EndsWith("lost.icd.zip'")));
        }

        [Fact]
        public void ConcatIsCheckedInEachMissionOfItsPartsAndRevertsAllParts()
        {
            Zip("m1", "a");
            Zip("m2", "B");
            Concat("joined", "a", "b");
            Rpf("m1", "a");
            Rpf("m2", "b");
            string output = Run();
            // Rpf("m2", "b") matches the zip named "B" even though the case differs. The concat
            // name "joined" is missing from both missions' archives, which gives 6 × 2 errors.
            // Each of those 12 reports reverts both parts, so each zip appears 12 times.
            Assert.Equal(Times(6, "joined in cuts_m1.rpf", "joined in cuts_m2.rpf"), Errors(output));
            Assert.Equal(Times(12, "B.icd.zip", "a.icd.zip"), Reverted(output));
        }

        [Fact]
        public void OverloadedConcatIsCheckedOnlyInItsNamedMission()
        {
            Zip("m1", "a");
            Zip("m2", "b");
            Concat("joined", "a", "b");
            Rpf("m1", "a");
            Rpf("m2", "b");
            // Both the name and the mission differ in case from the files, so the overload lookup
            // ignores case. It limits the check to the m2 archive only.
            File.WriteAllText(Path.Combine(settings, "missionoverload.xml"), "<MissionOverloads><RPFOverload name=\"Joined\" mission=\"M2\"/></MissionOverloads>");
            Assert.Equal(Times(6, "joined in cuts_m2.rpf"), Errors(Run()));
        }

        [Fact]
        public void MissingOrUnreadableArchiveIsReportedAndNothingReverted()
        {
            Zip("m1", "lost");
            // The pc copy cannot be read and the other five were never written, so there are six
            // "does not exist" lines. Nothing is compared against those archives, so no scene
            // errors and no reverts follow.
            File.WriteAllText(RpfPath("pc", "m1"), "not an archive");
            string output = Run();
            Assert.Equal(6, Lines(output, "Error: RPF '").Count(l => l.EndsWith("cuts_m1.rpf' does not exist")));
            Assert.Empty(Errors(output));
            Assert.Empty(Reverted(output));
        }

        [Fact]
        public void ExcludedSceneAndConcatAreSkipped()
        {
            Zip("m1", "intro");
            Zip("m1", "lost");
            Zip("m1", "part");
            Concat("joined", "part");
            Rpf("m1", "part");
            // "INTRO" skips the scene "intro" regardless of case, and "joined" skips the concat.
            // "part" is in the archive, so only "lost" remains.
            File.WriteAllLines(Path.Combine(settings, "excludedscenes.txt"), new[] { "INTRO", "joined" });
            string output = Run();
            Assert.Equal(Times(6, "lost in cuts_m1.rpf"), Errors(output));
            Assert.Equal(Times(6, "lost.icd.zip"), Reverted(output));
        }

        [Fact]
        public void MissionFolderAndZipWithCapitalsAreChecked()
        {
            Zip("Mission3", "lost");
            Rpf("Mission3");
            Zip("mission4", "Outro");
            Rpf("mission4");
            string output = Run();
            // The scene "Outro" is reported in lower case, while archive names keep their
            // capitals. In the Reverted list, "Outro.icd.zip" sorts before "lost.icd.zip" by
            // ordinal order.
            Assert.Equal(Times(6, "lost in cuts_Mission3.rpf", "outro in cuts_mission4.rpf"), Errors(output));
            Assert.Equal(Times(6, "Outro.icd.zip", "lost.icd.zip"), Reverted(output));
        }
    }
}
