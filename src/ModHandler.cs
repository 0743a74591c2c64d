using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

namespace Mod_Manager
{
    public struct ModFile
    {
        public string srcName { get; set; }
        public string destName { get; set; }
    }

    //Describe the var Options in Mod. from a .nmod this is known as a meta.xml
    public struct ModOption
    {
        public string Name { get; set; }
        public string Folder { get; set; }
        public List<ModSubOption> SubOptions { get; set; }
    }

    //Describes the var SubOptions in ModOption
    public struct ModSubOption
    {
        public string Name { get; set; }
        public string Folder { get; set; }
        public List<ModFile> Files { get; set; }
    }

    //This explains the structure of a nMod file, which is a zip file with an embedded xml file describing its contents and all that jazz.
    public class ModHandler
    {
        public static Mod loadMod(String xmlFile)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the loader from fetching external entities or DTDs named in
            // the file.
            doc.XmlResolver = null;
            doc.Load(xmlFile);

            return loadMod(doc);
        }
        //Create Mod object from Xmldocument
        public static Mod loadMod(XmlDocument doc)
        {
            XmlNode rootNode = doc.SelectSingleNode("/da2mod");
            Mod ret = new Mod();
            // A missing name or author attribute gives a null here and throws, so both are
            // required.
            ret.Name = rootNode.Attributes["name"].InnerText;
            ret.Author = rootNode.Attributes["author"].InnerText;
            ret.Description = doc.SelectSingleNode("da2mod/description").InnerText;

            //first the corefiles
            ret.Corefiles = new List<ModFile>();
            XmlNodeList xmlcorefiles = doc.SelectNodes("da2mod/corefiles/file");
            foreach (XmlNode xmlcorefile in xmlcorefiles)
            {
                ModFile newfile = new ModFile();
                newfile.srcName = xmlcorefile.SelectSingleNode("./src").InnerText;
                newfile.destName = xmlcorefile.SelectSingleNode("./dest").InnerText;
                ret.Corefiles.Add(newfile);
            }

            //then the options
            XmlNode xmloptions = doc.SelectSingleNode("/da2mod/optional");
            
            // A mod without an optional section keeps Options null, and callers must check for it.
            if (xmloptions != null)
            {
                List<ModOption> options = new List<ModOption>();
                XmlNodeList xmlopts = xmloptions.SelectNodes("./option");
                foreach (XmlNode xmlopt in xmlopts)
                {
                    ModOption opt = new ModOption();
                    opt.Name = xmlopt.Attributes["name"].InnerText;
                    opt.Folder = xmlopt.Attributes["folder"].InnerText;
                    opt.SubOptions = new List<ModSubOption>();
                    XmlNodeList xmlsubopts = xmlopt.SelectNodes("./suboption");
                    foreach (XmlNode xmlsubopt in xmlsubopts)
                    {
                        ModSubOption subopt = new ModSubOption();
                        subopt.Name = xmlsubopt.Attributes["name"].InnerText;
                        subopt.Folder = xmlsubopt.Attributes["folder"].InnerText;
                        subopt.Files = new List<ModFile>();
                        XmlNodeList xmlsubfiles = xmlsubopt.SelectNodes("./file");
                        foreach (XmlNode xmlsubfile in xmlsubfiles)
                        {
                            ModFile file = new ModFile();
                            file.srcName = xmlsubfile.SelectSingleNode("./src").InnerText;
                            file.destName = xmlsubfile.SelectSingleNode("./dest").InnerText;
                            subopt.Files.Add(file);
                        }
                        opt.SubOptions.Add(subopt);
                    }
                    options.Add(opt);
                }
                ret.Options = options;
            }

            return ret; //done
        }
        public static void installMod(String srcDir, String destDir, Mod mod)
        {
            DirectoryInfo destinationDir = new DirectoryInfo(destDir);

            foreach (ModFile file in mod.Corefiles)
            {
                // Existing files in the game folder are overwritten.
                File.Copy(pathInside(srcDir + "\\core", file.srcName), pathInside(destDir, file.destName), true);
            }
        }

        //Joins a relative name onto a folder and makes sure the result does not lead out of that folder.
        private static String pathInside(String baseDir, String relative)
        {
            String path = baseDir + "\\" + relative;
            // GetFullPath resolves "." and ".." segments, so the check below compares real
            // locations rather than the raw text.
            String root = Path.GetFullPath(baseDir + "\\");
            // GetFullPath gives the platform's own separators (under Mono "/" for "\\").
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // The full path of the target must begin with the folder's full path plus a separator,
            // so "..\" steps or a rooted name are rejected; comparing with the trailing separator
            // also stops a sibling folder like "core2" from matching "core".
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Path leads outside of its folder: " + relative);
            return path;
        }
        public static void removeMod(String modDir, Mod mod)
        {
            //first, create a list of all the files we're removing
            List<String> removable = new List<string>();
            foreach(ModFile corefile in mod.Corefiles)
            {
                removable.Add(corefile.destName);
            }
            // Options stays null when the meta has no optional section.
            if (mod.Options != null)
            {
                foreach (ModOption option in mod.Options)
                {
                    foreach (ModSubOption subopt in option.SubOptions)
                    {
                        foreach (ModFile file in subopt.Files)
                        {
                            removable.Add(file.destName);
                        }
                    }
                }
            }

            //now we delete the files
            foreach(String file in removable)
            {
                File.Delete(pathInside(modDir, file));
            }

        }
        public static void installOption(String srcDir, String destDir, Mod mod, String optionname, String suboptionname)
        {
            // Options is null when the meta has no optional section, so this loop throws for such
            // a mod.
            foreach (ModOption option in mod.Options)
            {
                if (option.Name == optionname)
                {
                    foreach (ModSubOption subopt in option.SubOptions)
                    {
                        if (subopt.Name == suboptionname)
                        {
                            foreach (ModFile file in subopt.Files)
                            {
                                // Option files are read from options\<option folder>\<suboption
                                // folder>\<src>, e.g. options\Hair\Red\a.erf.
                                File.Copy(pathInside(srcDir + "\\options", option.Folder + "\\" + subopt.Folder + "\\" + file.srcName), pathInside(destDir, file.destName), true);
                            }
                            // Only the first suboption with a matching name is installed; the
                            // break leaves the inner loop.
                            break;
                        }
                    }
                    // Likewise only the first option with a matching name is searched, even when
                    // its suboption was not found.
                    break;
                }
            }
        }

        public static void packMod(String srcDir, Mod mod)
        {
            // The archive is written beside the source folder, named after the mod, e.g.
            // C:\mods\MyMod becomes C:\mods\<name>.nmod.
            FileStream fileWrite = File.Create(Directory.GetParent(srcDir) + "\\" + mod.Name + ".nmod");
            ZipOutputStream zip = new ZipOutputStream(fileWrite);

            try
            {
                List<String> files = scanFolder(srcDir);
                // meta.xml goes first, as unpackMeta reads entry 0 as the meta.
                files = files.OrderBy(file => file != "meta.xml").ToList();

                foreach (String file in files)
                {
                    String currentPath = srcDir + "\\" + file;

                    FileInfo info = new FileInfo(currentPath);

                    ZipEntry entry = new ZipEntry(file);

                    // Only a meta.xml at the top of the folder matches; one in a subfolder carries a
                    // prefix and is compressed.
                    if (file == "meta.xml")
                        zip.SetLevel(0);    //store the meta uncompressed for quick access.
                    else
                        zip.SetLevel(3);    //compress normal files.

                    entry.DateTime = info.LastWriteTime;
                    zip.PutNextEntry(entry);

                    byte[] buffer = new byte[4096];

                    using (FileStream s = File.OpenRead(currentPath))
                        StreamUtils.Copy(s, zip, buffer);

                    zip.CloseEntry();
                }
            }
            finally
            {
                // Closing the zip then also closes the file stream underneath.
                zip.IsStreamOwner = true;
                zip.Close();
            }
        }

        public static void printSummary(Mod mod)
        {
            Console.WriteLine("Name: {0}", mod.Name);
            Console.WriteLine("Author: {0}", mod.Author);
            Console.WriteLine("Description: {0}", mod.Description);

            foreach (ModFile file in mod.Corefiles)
            {
                Console.WriteLine("Src: {0}\tDest: {1}", file.srcName, file.destName);
            }
            if (mod.Options != null)
            {
                foreach (ModOption option in mod.Options)
                {
                    Console.WriteLine("Option: {0}\tFolder: {1}", option.Name, option.Folder);
                    foreach (ModSubOption suboption in option.SubOptions)
                    {
                        Console.WriteLine("- Name: {0}\tFolder: {1}", suboption.Name, suboption.Folder);
                        foreach (ModFile file in suboption.Files)
                        {
                            Console.WriteLine("-- Src: {0}\tDest: {1}", file.srcName, file.destName);
                        }
                    }
                }
            }

        }

        //Returns a list of file directory (that includes relative directory and name) for every single file in a folder and its subdirectories.
        public static List<String> scanFolder(String dirname)
        {
            List<String> files = new List<String>();
            DirectoryInfo folder = new DirectoryInfo(dirname);

            foreach (FileInfo file in folder.GetFiles())
            {
                files.Add(file.Name);   //get just the filename first.
            }
            
            //now go to the subfolders
            foreach(DirectoryInfo subfolder in folder.GetDirectories())
            {
                files.AddRange(scanFolder(subfolder, subfolder.Name));
            }

            return files;
        }
        private static List<String> scanFolder(DirectoryInfo dir, String prefix)
        {
            List<String> files = new List<String>();

            foreach (FileInfo file in dir.GetFiles())
            {
                // Nested names join folders with a backslash, e.g. core\data\a.erf.
                files.Add(prefix + "\\" + file.Name);
            }

            foreach (DirectoryInfo subfolder in dir.GetDirectories())
            {
                files.AddRange(scanFolder(subfolder, prefix + "\\" + subfolder.Name));
            }

            return files;
        }

        public static XmlDocument unpackMeta(String filename)
        {
            XmlDocument xml = new XmlDocument();
            // As in loadMod, no external resources are resolved while parsing the meta.
            xml.XmlResolver = null;
            ZipFile nmod = new ZipFile(File.OpenRead(filename));
            try
            {
                // Entry 0 is read as the meta, so the archive must hold its XML description as its
                // first entry; packMod places meta.xml first and stores it uncompressed.
                xml.Load(nmod.GetInputStream(0));
            }
            finally
            {
                // Makes Close release the file handle opened above, also when Load throws.
                nmod.IsStreamOwner = true;
                nmod.Close();
            }

            return xml;
        }

        public static String unpackMod(String filename)
        {
            //first, find out what the temp folder is
            String temppath = Path.GetTempPath();

            //we want to get the mod name from the meta
            String tempmoddir = pathInside(temppath + "\\nmod", loadMod(unpackMeta(filename)).Name);

            FastZip fz = new FastZip();

            //Make sure it hasn't been previously unpacked
            if (!Directory.Exists(tempmoddir))
            {
                // An empty file filter extracts every entry.
                fz.ExtractZip(filename, tempmoddir, "");
            }

            //return the directory we unpacked to, for subsequent reading and operations
            return tempmoddir;
        }

        public static void cleanTemp()
        {
            //first, find out what the temp folder is
            String temppath = Path.GetTempPath() + "\\nmod";

            // Removes every unpacked mod at once; Delete with recursion would throw if the folder
            // is missing, hence the check.
            if (Directory.Exists(temppath))
                Directory.Delete(temppath, true);
        }
    }
}
