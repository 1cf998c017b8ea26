// Stand-in for LORVIVIO.Base.Configuration.CommandOptions, the tools' configuration: read from the
// variables RS_TOOLSROOT, RS_PROJROOT and RS_BRANCH. It parses no arguments.
using System;
using System.IO;
using LORVIVIO.Base.OS;

namespace LORVIVIO.Base.Configuration
{
    public class Config
    {
        public string ToolsRoot;
    }

    public class Branch
    {
        public string Name;
        public string Assets;
        public string Export;
    }

    public class CommandOptions
    {
        public Config Config = new Config();
        public Branch Branch = new Branch();

        public CommandOptions(string[] args, LongOption[] lopts)
        {
            Config.ToolsRoot = Environment.GetEnvironmentVariable("RS_TOOLSROOT");
            Branch.Name = Environment.GetEnvironmentVariable("RS_BRANCH");
            Branch.Assets = Path.Combine(Environment.GetEnvironmentVariable("RS_PROJROOT"), "assets");
            Branch.Export = Path.Combine(Branch.Assets, "export");
        }
    }
}
