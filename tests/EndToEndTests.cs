using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Ppm.Tests;

public sealed class EndToEndTests
{
    [Fact]
    public async Task BssRunsPpmForACommandAndPrintsItsStatesAndResult()
    {
        using var library = new Library();
        library.Write("games/pkg/base/game.exe", "game");
        // The installed game gives uninstall one operation to report.
        var startInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Service.dll"), "uninstall", library.Root, "pkg" },
            RedirectStandardOutput = true,
            Environment = { ["HOME"] = library.Root },
        };

        using var bss = Process.Start(startInfo)!;
        string output = await bss.StandardOutput.ReadToEndAsync();
        await bss.WaitForExitAsync();

        Assert.Equal(0, bss.ExitCode);
        // Stdout must hold exactly these lines: one state before and one after the single
        // operation, then the result.
        Assert.Equal(new[]
        {
            "state UninstallStatusState CompletedOperations=0 TotalOperations=1",
            "state UninstallStatusState CompletedOperations=1 TotalOperations=1",
            "result ok",
        }, output.Trim().Split('\n'));
        Assert.False(Directory.Exists(library.PathOf("games", "pkg")));
        // The log lands in <libraryRoot>/logs, the --logPath the BSS passes.
        Assert.Single(Directory.GetFiles(library.PathOf("logs"), "ppm-*.log"));
    }
}
