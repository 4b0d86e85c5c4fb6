/*
 * Builds a throwaway git setup for tests. CreateAsync makes a bare origin on main and a clone with
 * a local identity, then writes a README and, unless asked not to, a small Xcode project. It
 * commits and pushes these so origin's main holds one commit. Git runs git through the client's
 * ProcessRunner and fails the test when a command fails; RepoSyncTests also calls it
 * synchronously. WriteProject can be called on its own to put the same project into any folder.
 */
using Velroria.Client;

namespace Velroria.Tests;

/// <summary>
/// A git world for the build tests, made in a temp folder: a bare repository as origin and a clone
/// of it holding a small Xcode project (project.pbxproj as Xcode writes it, and a shared scheme).
/// </summary>
public sealed class GitWorld
{
    /// <summary>
    /// Each GitWorld gets its own scratch folder; Origin and Clone are fixed paths inside it,
    /// computed on each read.
    /// </summary>
    public string Root { get; } = Scratch.Folder();
    public string Origin => Path.Combine(Root, "origin.git");
    public string Clone => Path.Combine(Root, "App");

    public static async Task<GitWorld> CreateAsync(bool project = true)
    {
        var w = new GitWorld();
        // The bare origin starts on main, matching the branch pushed below.
        await Git(w.Root, "init", "-q", "--bare", "-b", "main", w.Origin);
        // Cloning the still-empty origin gives a clone with origin set as its remote and no commit
        // checked out yet.
        await Git(w.Root, "clone", "-q", w.Origin, w.Clone);
        // The identity goes into the clone's own config, so the commit below works even where git
        // has no global user.
        await Git(w.Clone, "config", "user.name", "Dev");
        await Git(w.Clone, "config", "user.email", "dev@example.com");
        File.WriteAllText(Path.Combine(w.Clone, "README.md"), "# App\n");
        // With project false, the first commit holds only the README.
        if (project) WriteProject(w.Clone);
        // --all stages the README and every project file, including the nested scheme folder.
        await Git(w.Clone, "add", "--all");
        await Git(w.Clone, "commit", "-q", "-m", "First");
        // The full ref name creates main on origin, where no branch exists yet, from the clone's
        // first commit.
        await Git(w.Clone, "push", "-q", "origin", "HEAD:refs/heads/main");
        return w;
    }

    /// <summary>git's output; a test fails on a git that fails.</summary>
    public static async Task<string> Git(string dir, params string[] args)
    {
        // git's exit status decides the test; on failure the assert message carries the command
        // and its stderr.
        var r = await new ProcessRunner().RunAsync("git", args, dir);
        Assert.True(r.Ok, $"git {string.Join(' ', args)}: {r.StdErr}");
        // Trimmed so single-line answers such as a commit id can be compared directly.
        return r.StdOut.Trim();
    }

    public static void WriteProject(string folder)
    {
        var proj = Path.Combine(folder, "App.xcodeproj");
        // Creating xcschemes also creates App.xcodeproj and xcshareddata above it.
        Directory.CreateDirectory(Path.Combine(proj, "xcshareddata", "xcschemes"));
        File.WriteAllText(Path.Combine(proj, "project.pbxproj"), Pbxproj);
        // The scheme points at the App target in Pbxproj: BlueprintIdentifier equals that target's
        // object id, BuildableName equals its product App.app, and ReferencedContainer names the
        // App.xcodeproj folder made here.
        File.WriteAllText(Path.Combine(proj, "xcshareddata", "xcschemes", "App.xcscheme"), """
            <?xml version="1.0" encoding="UTF-8"?>
            <Scheme LastUpgradeVersion = "1540" version = "1.7">
               <BuildAction parallelizeBuildables = "YES" buildImplicitDependencies = "YES">
                  <BuildActionEntries>
                     <BuildActionEntry buildForTesting = "YES" buildForRunning = "YES" buildForArchiving = "YES">
                        <BuildableReference BuildableIdentifier = "primary" BlueprintIdentifier = "1A0000000000000000000010"
                           BuildableName = "App.app" BlueprintName = "App" ReferencedContainer = "container:App.xcodeproj">
                        </BuildableReference>
                     </BuildActionEntry>
                  </BuildActionEntries>
               </BuildAction>
            </Scheme>
            """);
    }

    /// <summary>
    /// Holds a target App, built as App.app, whose single Release configuration sets a bundle id,
    /// team, marketing version, deployment target, a display name with escaped quotes and a
    /// list-valued run-path setting. It also holds a target AppTests with no build phases and no
    /// product reference, and a file reference with a quoted non-ASCII path. The project's own
    /// configuration list sets only SDKROOT, and only App's list sets
    /// defaultConfigurationIsVisible. Object ids link the parts: targets name their configuration
    /// lists, lists name their configurations, and rootObject names the project object.
    /// </summary>
    public const string Pbxproj = """
        // !$*UTF8*$!
        {
        	archiveVersion = 1;
        	classes = {
        	};
        	objectVersion = 60;
        	objects = {

        /* Begin PBXBuildFile section */
        		1A0000000000000000000001 /* AppApp.swift in Sources */ = {isa = PBXBuildFile; fileRef = 1A0000000000000000000002 /* AppApp.swift */; };
        /* End PBXBuildFile section */

        /* Begin PBXFileReference section */
        		1A0000000000000000000002 /* AppApp.swift */ = {isa = PBXFileReference; lastKnownFileType = sourcecode.swift; path = AppApp.swift; sourceTree = "<group>"; };
        		1A0000000000000000000003 /* App.app */ = {isa = PBXFileReference; explicitFileType = wrapper.application; includeInIndex = 0; path = App.app; sourceTree = BUILT_PRODUCTS_DIR; };
        		1A0000000000000000000004 /* Café.txt */ = {isa = PBXFileReference; path = "Café.txt"; sourceTree = "<group>"; };
        /* End PBXFileReference section */

        /* Begin PBXNativeTarget section */
        		1A0000000000000000000010 /* App */ = {
        			isa = PBXNativeTarget;
        			buildConfigurationList = 1A0000000000000000000030 /* Build configuration list for PBXNativeTarget "App" */;
        			buildPhases = (
        				1A0000000000000000000020 /* Sources */,
        			);
        			dependencies = (
        			);
        			name = App;
        			productName = App;
        			productReference = 1A0000000000000000000003 /* App.app */;
        			productType = "com.apple.product-type.application";
        		};
        		1A0000000000000000000011 /* AppTests */ = {
        			isa = PBXNativeTarget;
        			buildConfigurationList = 1A0000000000000000000031 /* Build configuration list for PBXNativeTarget "AppTests" */;
        			buildPhases = (
        			);
        			name = AppTests;
        			productName = AppTests;
        			productType = "com.apple.product-type.bundle.unit-test";
        		};
        /* End PBXNativeTarget section */

        /* Begin PBXProject section */
        		1A0000000000000000000009 /* Project object */ = {
        			isa = PBXProject;
        			attributes = {
        				LastUpgradeCheck = 1540;
        				TargetAttributes = {
        					1A0000000000000000000010 = {
        						CreatedOnToolsVersion = 15.4;
        					};
        				};
        			};
        			buildConfigurationList = 1A0000000000000000000032 /* Build configuration list for PBXProject "App" */;
        			developmentRegion = en;
        			knownRegions = (
        				en,
        				Base,
        			);
        			projectDirPath = "";
        			projectRoot = "";
        			targets = (
        				1A0000000000000000000010 /* App */,
        				1A0000000000000000000011 /* AppTests */,
        			);
        		};
        /* End PBXProject section */

        /* Begin XCBuildConfiguration section */
        		1A0000000000000000000040 /* Release */ = {
        			isa = XCBuildConfiguration;
        			buildSettings = {
        				DEVELOPMENT_TEAM = ABCDE12345;
        				INFOPLIST_KEY_CFBundleDisplayName = "App \"Beta\"";
        				LD_RUNPATH_SEARCH_PATHS = (
        					"$(inherited)",
        					"@executable_path/Frameworks",
        				);
        				MARKETING_VERSION = 1.2;
        				PRODUCT_BUNDLE_IDENTIFIER = com.example.app;
        				PRODUCT_NAME = "$(TARGET_NAME)";
        				SDKROOT = iphoneos;
        				IPHONEOS_DEPLOYMENT_TARGET = 17.0;
        			};
        			name = Release;
        		};
        		1A0000000000000000000041 /* Release */ = {
        			isa = XCBuildConfiguration;
        			buildSettings = {
        				PRODUCT_BUNDLE_IDENTIFIER = com.example.appTests;
        				PRODUCT_NAME = "$(TARGET_NAME)";
        			};
        			name = Release;
        		};
        		1A0000000000000000000042 /* Release */ = {
        			isa = XCBuildConfiguration;
        			buildSettings = {
        				SDKROOT = iphoneos;
        			};
        			name = Release;
        		};
        /* End XCBuildConfiguration section */

        /* Begin XCConfigurationList section */
        		1A0000000000000000000030 /* Build configuration list for PBXNativeTarget "App" */ = {
        			isa = XCConfigurationList;
        			buildConfigurations = (
        				1A0000000000000000000040 /* Release */,
        			);
        			defaultConfigurationIsVisible = 0;
        			defaultConfigurationName = Release;
        		};
        		1A0000000000000000000031 /* Build configuration list for PBXNativeTarget "AppTests" */ = {
        			isa = XCConfigurationList;
        			buildConfigurations = (
        				1A0000000000000000000041 /* Release */,
        			);
        			defaultConfigurationName = Release;
        		};
        		1A0000000000000000000032 /* Build configuration list for PBXProject "App" */ = {
        			isa = XCConfigurationList;
        			buildConfigurations = (
        				1A0000000000000000000042 /* Release */,
        			);
        			defaultConfigurationName = Release;
        		};
        /* End XCConfigurationList section */
        	};
        	rootObject = 1A0000000000000000000009 /* Project object */;
        }
        """;
}
