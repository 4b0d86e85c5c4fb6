/*
 * Checks that ProjectIcon.Find reads AppIcon.appiconset's Contents.json under a project root and
 * returns the path of the largest listed image that has a file, and null when the root does not
 * exist.
 */
using Velroria.Client;
using Velroria.Contracts;

namespace Velroria.Tests;

public class CoreTests
{
    [Fact]
    public void ProjectIcon_picks_the_largest_image_of_the_app_icon()
    {
        var root = Scratch.Folder();
        var set = Directory.CreateDirectory(Path.Combine(root, "App", "Assets.xcassets", "AppIcon.appiconset")).FullName;
        // large.png is 1024 points at 1x and small.png is 20 points at 2x (40 pixels), so large
        // wins whether points or pixels are compared; the 60x60 entry has no filename and so names
        // no file.
        File.WriteAllText(Path.Combine(set, "Contents.json"), """
            {"images":[{"filename":"small.png","size":"20x20","scale":"2x"},
                       {"filename":"large.png","size":"1024x1024","scale":"1x"},
                       {"size":"60x60","scale":"3x"}]}
            """);
        // Both files are the same size on disk, so the choice cannot come from file size.
        File.WriteAllBytes(Path.Combine(set, "small.png"), new byte[10]);
        File.WriteAllBytes(Path.Combine(set, "large.png"), new byte[10]);

        Assert.Equal(Path.Combine(set, "large.png"), ProjectIcon.Find(root));
        Assert.Null(ProjectIcon.Find(Path.Combine(root, "missing")));
    }
}
