/*
 * Tests ModHandler on a small mod built in a random temp folder. Each test gets a fresh folder
 * with a meta.xml, one core file and one suboption file, then checks loading, summary output,
 * folder scans, packing into a .nmod zip, unpacking into the shared temp nmod folder, installing,
 * removing and cleaning. xUnit makes a new instance for each test, so the constructor and Dispose
 * bracket every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Mod_Manager;
using Xunit;

// One class, so that the tests that unpack into or clean <temp>\nmod never run in parallel.
public class ModHandlerTests : IDisposable
{
    /// <summary>
    /// Core file a.erf installs as a.erf, and suboption Red (folder R) of option Hair (folder H)
    /// maps r.erf to hair.erf; the constructor writes the source files at the matching paths.
    /// </summary>
    const String Meta = @"<da2mod name=""TestMod"" author=""Tester""><description>Test</description>
<corefiles><file><src>a.erf</src><dest>a.erf</dest></file></corefiles>
<optional><option name=""Hair"" folder=""H""><suboption name=""Red"" folder=""R"">
<file><src>r.erf</src><dest>hair.erf</dest></file></suboption></option></optional></da2mod>";

    /// <summary>
    /// A random name for each instance keeps every test's mod and game folders apart.
    /// </summary>
    readonly String dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly String mod, game;

    public ModHandlerTests()
    {
        mod = Path.Combine(dir, "mod");
        game = Path.Combine(dir, "game");
        Directory.CreateDirectory(game);
        write("mod/meta.xml", Meta);
        write("mod/core/a.erf", "core");
        write("mod/options/H/R/r.erf", "red");
    }

    /// <summary>
    /// Removing the temp nmod folder too keeps one test's unpacked output from showing up in the
    /// next.
    /// </summary>
    public void Dispose()
    {
        Directory.Delete(dir, true);
        ModHandler.cleanTemp();
    }

    /// <summary>
    /// Creates any missing parent folders and returns the full path, so callers can hand it
    /// straight to loadMod.
    /// </summary>
    String write(String name, String text)
    {
        String path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    String read(String name) => File.ReadAllText(Path.Combine(dir, name));

    /// <summary>
    /// Overwrites mod/meta.xml first, so a test's variant meta replaces the default on disk as
    /// well.
    /// </summary>
    Mod load(String meta) => ModHandler.loadMod(write("mod/meta.xml", meta));

    [Fact]
    public void LoadModReadsEveryPart()
    {
        Mod m = load(Meta);
        Assert.Equal(new[] { "TestMod", "Tester", "Test" }, new[] { m.Name, m.Author, m.Description });
        Assert.Equal("a.erf", m.Corefiles.Single().srcName);
        ModOption option = m.Options.Single();
        ModSubOption sub = option.SubOptions.Single();
        Assert.Equal(new[] { "Hair", "H", "Red", "R" }, new[] { option.Name, option.Folder, sub.Name, sub.Folder });
        Assert.Equal("hair.erf", sub.Files.Single().destName);
    }

    /// <summary>
    /// Here loadMod takes an XmlDocument: with no corefiles section the list comes back empty, and
    /// with no optional section Options stays null.
    /// </summary>
    [Fact]
    public void LoadModWithoutOptionalLeavesOptionsNull()
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml("<da2mod name='N' author='A'><description/></da2mod>");
        Mod m = ModHandler.loadMod(doc);
        Assert.Null(m.Options);
        Assert.Empty(m.Corefiles);
    }

    [Fact]
    public void LoadModWithoutAuthorThrows()
    {
        // A meta without an author attribute fails with NullReferenceException rather than
        // loading.
        Assert.Throws<NullReferenceException>(() => load("<da2mod name='N'><description/></da2mod>"));
    }

    [Fact]
    public void PrintSummaryWritesEveryPart()
    {
        // The finally restores the console even if printSummary throws, so later tests are not
        // left writing into this StringWriter.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { ModHandler.printSummary(load(Meta)); }
        finally { Console.SetOut(console); }
        String text = output.ToString();
        foreach (String line in new[] { "Name: TestMod", "Author: Tester", "Description: Test", "Src: a.erf\tDest: a.erf",
            "Option: Hair\tFolder: H", "- Name: Red\tFolder: R", "-- Src: r.erf\tDest: hair.erf" })
            Assert.Contains(line, text);
    }

    [Fact]
    public void ScanFolderJoinsNestedNamesWithBackslash()
    {
        write("mod/core/sub/b.erf", "b");
        // scanFolder returns paths relative to the folder, joined with backslashes; they are
        // sorted ordinally because the test does not rely on scanFolder's order.
        Assert.Equal(new[] { "core\\a.erf", "core\\sub\\b.erf", "meta.xml", "options\\H\\R\\r.erf" },
            ModHandler.scanFolder(mod).OrderBy(name => name, StringComparer.Ordinal));
    }

    [Fact]
    public void PackModWritesEveryFileBesideTheFolder()
    {
        ModHandler.packMod(mod, load(Meta));
        // The archive is named after the mod and sits in the mod folder's parent; its entry names
        // use forward slashes, hence the Replace before comparing.
        using (ZipFile zip = new ZipFile(Path.Combine(dir, "TestMod.nmod")))
            Assert.Equal(ModHandler.scanFolder(mod).Select(name => name.Replace('\\', '/')).OrderBy(name => name),
                zip.Cast<ZipEntry>().Select(entry => entry.Name).OrderBy(name => name));
    }

    [Fact]
    public void UnpackMetaReadsMetaPackedBesideOtherFiles()
    {
        // Extra files packed beside meta.xml check that unpackMeta picks out the meta entry among
        // others.
        write("mod/readme.txt", "readme");
        write("mod/a.txt", "a");
        ModHandler.packMod(mod, load(Meta));
        Assert.Equal("TestMod", ModHandler.loadMod(ModHandler.unpackMeta(Path.Combine(dir, "TestMod.nmod"))).Name);
    }

    [Fact]
    public void UnpackModExtractsOnceIntoTempNmod()
    {
        ModHandler.packMod(mod, load(Meta));
        String archive = Path.Combine(dir, "TestMod.nmod");
        String unpacked = ModHandler.unpackMod(archive);
        Assert.Equal(Path.Combine(Path.GetTempPath(), "nmod", "TestMod"), Path.GetFullPath(unpacked));
        String core = Path.Combine(Path.GetFullPath(unpacked), "core", "a.erf");
        Assert.Equal("core", File.ReadAllText(core));
        // Changing an extracted file and unpacking again shows that a second unpack leaves an
        // existing extraction as it is.
        File.WriteAllText(core, "changed");
        ModHandler.unpackMod(archive);
        Assert.Equal("changed", File.ReadAllText(core));
    }

    [Fact]
    public void InstallModOverwritesCoreFiles()
    {
        // An old copy already in the game folder shows that install overwrites it.
        write("game/a.erf", "old");
        ModHandler.installMod(mod, game, load(Meta));
        Assert.Equal("core", read("game/a.erf"));
    }

    [Fact]
    public void InstallOptionCopiesTheChosenSuboption()
    {
        ModHandler.installOption(mod, game, load(Meta), "Hair", "Red");
        Assert.Equal("red", read("game/hair.erf"));
    }

    [Fact]
    public void RemoveModDeletesCoreAndOptionFiles()
    {
        write("game/a.erf", "core");
        write("game/hair.erf", "red");
        // keep.txt is not named in the meta, so removeMod must leave it.
        write("game/keep.txt", "keep");
        ModHandler.removeMod(game, load(Meta));
        Assert.Equal(new[] { "keep.txt" }, ModHandler.scanFolder(game));
    }

    [Fact]
    public void CleanTempDeletesNmodAndIgnoresItMissing()
    {
        // A folder for another mod checks that cleanTemp deletes the whole nmod folder; the second
        // call checks it does not throw once the folder is gone.
        String unpacked = Path.Combine(Path.GetTempPath(), "nmod", "Other");
        Directory.CreateDirectory(unpacked);
        ModHandler.cleanTemp();
        Assert.False(Directory.Exists(Path.GetDirectoryName(unpacked)));
        ModHandler.cleanTemp();
    }

    [Fact]
    public void NameLeadingOutsideItsFolderThrows()
    {
        write("mod/core2/a.erf", "sibling");
        // Both a source leading out of its folder and a destination leading out of the game folder
        // throw IOException, and nothing lands outside or inside the game folder.
        Assert.Throws<IOException>(() => ModHandler.installMod(mod, game, load(Meta.Replace("<src>a.erf", "<src>..\\core2\\a.erf"))));
        Assert.Throws<IOException>(() => ModHandler.installMod(mod, game, load(Meta.Replace("<dest>a.erf", "<dest>..\\out.erf"))));
        Assert.False(File.Exists(Path.Combine(dir, "out.erf")));
        Assert.Empty(ModHandler.scanFolder(game));
    }
}
