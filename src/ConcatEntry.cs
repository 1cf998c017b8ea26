/*
 * Holds one concatenated cutscene's part scenes and the missions they belong to.
 */
using System.Collections.Generic;

namespace CutsceneFileValidator
{
    class ConcatEntry
    {
        public List<string> missions = new List<string>();
        public List<string> scenes = new List<string>();
    }
}
