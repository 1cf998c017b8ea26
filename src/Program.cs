/*
 * Checks that exported cutscenes appear in each mission's per-platform RPF archives, and reverts
 * the matching zip in Perforce when one does not. Main first fills four static tables: scenes to
 * missions from the exported icd zips, concatenated cutscenes to their part scenes and missions
 * from the concat lists, and an exclude list and mission overloads from the tools config.
 * GatherZipData has to run before GatherConcatData, because the latter reads sceneToMission to
 * attach missions to each concat entry. Then, for every mission folder and platform, it loads the
 * RPF, looks up one .cut entry per concat and per scene, and reverts the zips of any that are
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Collections;
using System.IO;
using LORVIVIO.Base.OS;
using LORVIVIO.ManagedRage;
using LORVIVIO.Base.Configuration;
using LORVIVIO.SourceControl.Perforce;

namespace CutsceneFileValidator
{
    class Program
    {
        /// <summary>
        /// Keyed by the lowercased scene name; first zip found wins when two missions hold the same
        /// scene.
        /// </summary>
        private static Dictionary<string, string> sceneToMission = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the lowercased file name from each concat list's path element. A list without
        /// that element files its parts under an empty-name key.
        /// </summary>
        private static Dictionary<string, ConcatEntry> concatToScenes = new Dictionary<string, ConcatEntry>();
        /// <summary>
        /// Lowercased concat name mapped to the only mission folder whose RPF should hold it.
        /// Values keep their case and are compared case-insensitively in Main.
        /// </summary>
        private static Dictionary<string, string> rpfOverload = new Dictionary<string, string>();
        /// <summary>
        /// Raw lines from the exclude file, lowercased only at comparison time.
        /// </summary>
        private static List<string> excludeList = new List<string>();

        private static string PROJECT_ROOT = System.Environment.GetEnvironmentVariable("RS_PROJROOT");

        private static void GatherConcatData(CommandOptions options)
        {
            string[] concatFiles = Directory.GetFiles(String.Format("{0}\\cuts\\!!Cutlists", options.Branch.Assets), "*.concatlist");
            foreach (string concatFile in concatFiles)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(concatFile);
                // Each part filename is a path whose parent folder names the part's scene.
                XmlNodeList nodeList = doc.SelectNodes("/RexRageCutscenePartFile/parts/Item/filename");
                XmlNode cutNode = doc.SelectSingleNode("/RexRageCutscenePartFile/path");
                string cutName = string.Empty;
                if (cutNode != null)
                {
                    cutName = cutNode.InnerText;
                }
                for (int n = 0; n < nodeList.Count; n++)
                {
                    // Lists that share a path element accumulate their parts into one entry.
                    if (concatToScenes.ContainsKey(Path.GetFileName(cutName).ToLower()))
                    {
                        // The scene is the parent directory's name, so a part at
                        // "x:\cuts\scene_a\data.cutpart" yields "scene_a".
                        concatToScenes[Path.GetFileName(cutName).ToLower()].scenes.Add(Path.GetFileNameWithoutExtension(Path.GetDirectoryName(nodeList[n].InnerText)).ToLower());
                    }
                    else
                    {
                        ConcatEntry entry = new ConcatEntry();
                        entry.scenes.Add(Path.GetFileNameWithoutExtension(Path.GetDirectoryName(nodeList[n].InnerText)).ToLower());
                        concatToScenes.Add(Path.GetFileName(cutName).ToLower(), entry);
                    }
                }
            }

            // Every part scene is looked up in sceneToMission, so this pass needs GatherZipData to
            // have run. Because scene keys are unique, each scene adds at most one mission, and
            // Contains keeps an entry's mission list free of repeats.
            for (int index = 0; index < concatToScenes.Count; index++)
            {
                for (int sceneIndex = 0; sceneIndex < concatToScenes.ElementAt(index).Value.scenes.Count; sceneIndex++)
                {
                    foreach (KeyValuePair<string, string> kvp in sceneToMission)
                    {
                        if (kvp.Key == concatToScenes.ElementAt(index).Value.scenes[sceneIndex])
                        {
                            if (!concatToScenes.ElementAt(index).Value.missions.Contains(kvp.Value))
                            {
                                concatToScenes.ElementAt(index).Value.missions.Add(kvp.Value);
                            }
                        }
                    }
                }
            }
        }

        private static void GatherZipData(CommandOptions options)
        {
            string[] icdZipFiles = Directory.GetFiles(String.Format("{0}\\anim\\cutscene", options.Branch.Export), "*.icd.zip", SearchOption.AllDirectories);
            foreach (string icdZipFile in icdZipFiles)
            {
                // Two extension strips turn "scene_a.icd.zip" into "scene_a".
                string sceneName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(icdZipFile)).ToLower();
                // The mission is the zip's containing folder, so
                // "...\cutscene\mission01\scene_a.icd.zip" maps scene_a to mission01.
                string missionName = Path.GetFileNameWithoutExtension(Path.GetDirectoryName(icdZipFile)).ToLower();
                if (!sceneToMission.ContainsKey(sceneName))
                {
                    sceneToMission.Add(sceneName, missionName);
                }
            }
        }

        private static void GatherExcludeListData(CommandOptions options)
        {
            // Reads one scene name per line from the branch's tools config. File.ReadAllLines
            // throws if the file is missing.
            excludeList.AddRange(File.ReadAllLines(String.Format("{0}\\etc\\config\\cutscene\\{1}\\excludedscenes.txt", options.Config.ToolsRoot, options.Branch.Name)));
        }

        private static void GatherRPFOverloadData(CommandOptions options)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(String.Format("{0}\\etc\\config\\cutscene\\{1}\\missionoverload.xml", options.Config.ToolsRoot, options.Branch.Name));
            XmlNodeList nodeList = doc.SelectNodes("/MissionOverloads/RPFOverload");
            foreach (XmlNode node in nodeList)
            {
                // Dictionary.Add throws on a repeated name, so each concat may appear once in the
                // overload file.
                rpfOverload.Add(node.Attributes["name"].InnerText.ToLower(), node.Attributes["mission"].InnerText);
            }
        }

        /// <summary>
        /// Rescans the export tree on every call; compares lowercased.
        /// </summary>
        private static string GetZipForScene(string scene, CommandOptions options)
        {
            string[] icdZipFiles = Directory.GetFiles(String.Format("{0}\\anim\\cutscene", options.Branch.Export), "*.icd.zip", SearchOption.AllDirectories);
            foreach (string icdZipFile in icdZipFiles)
            {
                if (Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(icdZipFile)).ToLower() == scene)
                {
                    return icdZipFile;
                }
            }
            return string.Empty;
        }

        private static void RevertZipFile(P4 p4, string scene, CommandOptions options)
        {
            // Scenes with no exported zip are skipped silently.
            string zipFile = GetZipForScene(scene, options);
            if (zipFile != string.Empty)
            {
                Console.WriteLine("Reverting file '{0}'", zipFile);
                p4.Run("revert", zipFile);
            }
        }

        private static bool IsInExcludeList(string scene)
        {
            foreach (string excludeScene in excludeList)
            {
                // Only the list side is lowercased, so callers pass already-lowercased keys.
                if (scene == excludeScene.ToLower())
                {
                    return true;
                }
            }
            return false;
        }

        [STAThread]
        static void Main(string[] args)
        {
            LongOption[] lopts = new LongOption[] { };
            string[] sopts = new string[] { };
            ArrayList trailingArguments = new ArrayList();
            // Built from empty option arrays, so the paths below come from the options' branch and
            // config settings rather than from args.
            CommandOptions options = new CommandOptions(sopts, lopts);

            // Order matters: concat missions are derived from the scene table filled here.
            GatherZipData(options);
            GatherConcatData(options);
            GatherExcludeListData(options);
            GatherRPFOverloadData(options);

            string[] platforms = { "pc", "ps3", "x64", "xbox360", "ps4", "xboxone" };

            P4 p4 = new P4();
            p4.Connect();

            // Each subfolder here is one mission, and its folder name selects the RPF and matches
            // the mission names gathered from the zips.
            string[] directories = Directory.GetDirectories(String.Format("{0}\\export\\anim\\cutscene", options.Branch.Assets));
            for (int d = 0; d < directories.Length; d++)
            {
                string missionFolder = directories[d];
                foreach (string platform in platforms)
                {
                    Console.WriteLine("Processing '{0}'", platform);
                    // With assets root A, branch dev, platform ps4 and folder mission01, this is
                    // "A\non_final\build\dev\ps4\anim\cutscene\cuts_mission01.rpf".
                    string cutsRPF = String.Format("{0}\\non_final\\build\\{1}\\{2}\\anim\\cutscene\\cuts_{3}.rpf", options.Branch.Assets, options.Branch.Name, platform, Path.GetFileName(missionFolder));
                    Packfile cutsRPFPackfile = new Packfile();
                    // A platform whose RPF fails to load is reported and skipped without any
                    // reverts.
                    if (cutsRPFPackfile.Load(cutsRPF))
                    {
                        Console.WriteLine("Loaded rpf '{0}'", cutsRPF);
                        foreach (KeyValuePair<string, ConcatEntry> kvp in concatToScenes)
                        {
                            // A concat is checked in every mission RPF that any of its part scenes
                            // belongs to, unless its name is excluded.
                            if (kvp.Value.missions.Contains(Path.GetFileName(missionFolder).ToLower()) && !IsInExcludeList(kvp.Key))
                            {
                                string cutFile = kvp.Key + ".cut";
                                // An overload pins the concat to a single mission, so it is
                                // checked only in that mission's RPF.
                                if (rpfOverload.ContainsKey(kvp.Key))
                                {
                                    if (!String.Equals(rpfOverload[kvp.Key], Path.GetFileName(missionFolder), StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                }
                                if (cutsRPFPackfile.FindEntry(cutFile) == null)
                                {
                                    Console.WriteLine("'Error: {0}' not found in rpf '{1}'", kvp.Key, cutsRPF);
                                    // A missing concat .cut reverts the zip of every part scene,
                                    // since any of them may be the cause.
                                    foreach (string scene in kvp.Value.scenes)
                                    {
                                        RevertZipFile(p4, scene, options);
                                    }
                                }
                            }
                        }
                        // Standalone pass: each scene mapped to this mission is checked for its
                        // own .cut, including scenes that are also concat parts.
                        foreach (KeyValuePair<string, string> kvp in sceneToMission)
                        {
                            if (kvp.Value == Path.GetFileName(missionFolder).ToLower() && !IsInExcludeList(kvp.Key))
                            {
                                string cutFile = kvp.Key + ".cut";
                                if (cutsRPFPackfile.FindEntry(cutFile) == null)
                                {
                                    Console.WriteLine("'Error: {0}' not found in rpf '{1}'", kvp.Key, cutsRPF);
                                    RevertZipFile(p4, kvp.Key, options);
                                }
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error: RPF '{0}' does not exist", cutsRPF);
                    }
                    Console.WriteLine("");
                }
            }
            // Disconnects only after every mission and platform has been processed.
            p4.Disconnect();
        }
    }
}
