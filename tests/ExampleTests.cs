using System.Diagnostics;

namespace Connection.Tests
{
    public class ExampleTests
    {
        [Fact]
        public void ReadmeExampleCommandPrintsWhatTheReadmeSays()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output to the folder holding README.md. If none exists,
            // Parent becomes null and this throws.
            while (!File.Exists(Path.Combine(root.FullName, "README.md")))
                root = root.Parent;
            var readme = File.ReadAllText(Path.Combine(root.FullName, "README.md"));
            Assert.Contains("```\ndotnet run --project example\n```", readme);
            var block = readme.Split("```text\n")[1].Split("```")[0];
            var said = block.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            var start = new ProcessStartInfo("dotnet", "run --project example") { WorkingDirectory = root.FullName, RedirectStandardOutput = true };
            using var example = Process.Start(start);
            // Output is read to the end before WaitForExit, so a full pipe cannot stall the child.
            var output = example.StandardOutput.ReadToEnd();
            Assert.True(example.WaitForExit(120_000));

            Assert.Equal(0, example.ExitCode);
            var printed = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Only the last lines are compared, since dotnet run may print build lines first.
            Assert.Equal(said, printed.TakeLast(said.Length));
        }
    }
}
