/*
 * Checks the bundled open-source license list against the client core's project file. Every
 * PackageReference there must have an entry with the same name and version whose text contains the
 * phrase shown. Loading from a path that does not exist must give no groups.
 */
using System.Xml.Linq;
using Velroria.Client;

namespace Velroria.Tests;

public class LicensesTests
{
    [Fact]
    public void The_shipped_list_has_every_package_the_core_references_and_a_missing_file_gives_none()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Velroria.sln"))) root = root.Parent!;
        var entries = OpenSourceLicenses.Load(null).SelectMany(g => g.Items).ToList();

        var core = XDocument.Load(Path.Combine(root.FullName, "004_VelroriaClientCore", "Velroria.Client.Core.csproj"));
        foreach (var package in core.Descendants("PackageReference"))
            Assert.Contains(entries, e => e.Name == (string?)package.Attribute("Include")
                && e.Version == (string?)package.Attribute("Version") && e.Text.Contains("Permission is hereby granted"));
        Assert.Empty(OpenSourceLicenses.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));
    }
}
