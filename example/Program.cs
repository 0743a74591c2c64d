using System;
using System.IO;
using Mod_Manager;

//Packs a mod folder, reads it back, installs it into a game folder and removes it again.
//Usage: Example <mod folder> <game folder> [<option> <suboption>]
class Program
{
    static void Main(string[] args)
    {
        String modDir = args[0], gameDir = args[1];
        Directory.CreateDirectory(gameDir);

        Mod meta = ModHandler.loadMod(modDir + "\\meta.xml");
        ModHandler.packMod(modDir, meta);
        String archive = Directory.GetParent(modDir) + "\\" + meta.Name + ".nmod";
        Mod mod = ModHandler.loadMod(ModHandler.unpackMeta(archive));
        ModHandler.printSummary(mod);

        String unpacked = ModHandler.unpackMod(archive);
        ModHandler.installMod(unpacked, gameDir, mod);
        if (args.Length > 3)
            ModHandler.installOption(unpacked, gameDir, mod, args[2], args[3]);
        list("Installed in " + gameDir + ":", gameDir);

        ModHandler.removeMod(gameDir, mod);
        list("After removal:", gameDir);
        ModHandler.cleanTemp();
    }

    static void list(String title, String folder)
    {
        Console.WriteLine(title);
        foreach (String file in ModHandler.scanFolder(folder))
            Console.WriteLine("  " + file);
    }
}
