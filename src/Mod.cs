using System;
using System.Collections.Generic;

namespace Mod_Manager
{
    //Describes a mod as its meta.xml gives it; ModHandler.loadMod fills it in.
    public class Mod
    {
        public String Name { get; set; }
        public String Author { get; set; }
        public String Description { get; set; }
        public List<ModFile> Corefiles { get; set; }
        // Stays null when the meta has no optional section.
        public List<ModOption> Options { get; set; }
    }
}
