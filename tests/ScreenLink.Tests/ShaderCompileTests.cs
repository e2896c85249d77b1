/*
 * Gathers the HLSL source passed to each ShaderBytecode.Compile call in the ScreenCaptureDXGI
 * source files using regular expressions, then checks each source with glslangValidator as a
 * compute shader. ShaderSources finds the repository's src folder, resolves each call's argument
 * through that file's string declarations, and keys the result by file name and line. The test
 * writes each source in turn to one temporary file, runs the validator on it, and collects every
 * non-zero exit together with its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ScreenLink.Tests
{
    /// <summary>
    /// Compiles every HLSL source ScreenCaptureDXGI hands to ShaderBytecode.Compile with Debian's
    /// glslangValidator (its HLSL front end), since the Direct3D compiler exists only on Windows.
    /// </summary>
    public class ShaderCompileTests
    {
        /// <summary>
        /// Matches one C# verbatim literal and captures its body, with doubled quotes left doubled.
        /// </summary>
        const string kVerbatim = @"@""((?:[^""]|"""")*)""";

        /// <summary>
        /// Each Compile call's first argument, resolved through the string constants and locals
        /// (literals joined with +) of its file.
        /// </summary>
        static Dictionary<string, string> ShaderSources()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "ScreenCaptureDXGI.cs")))
                dir = dir.Parent;

            var sources = new Dictionary<string, string>();
            foreach (var file in Directory.GetFiles(Path.Combine(dir.FullName, "src"), "ScreenCaptureDXGI*.cs"))
            {
                string text = File.ReadAllText(file);
                // Maps each declared string name to its right-hand side, a run of identifiers and
                // verbatim literals with optional +; a name declared twice in one file makes
                // ToDictionary throw.
                var strings = Regex.Matches(text, @"string\s+(\w+)\s*=\s*((?:(?:\w+|" + kVerbatim + @")\s*\+?\s*)+);")
                    .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
                // Identifiers are looked up and resolved again recursively, and an unknown one
                // throws KeyNotFoundException; literals have doubled quotes unescaped.
                string Resolve(string expression) => string.Concat(Regex.Matches(expression, @"(\w+)|" + kVerbatim)
                    .Select(m => m.Groups[1].Success ? Resolve(strings[m.Groups[1].Value]) : m.Groups[2].Value.Replace("\"\"", "\"")));

                foreach (Match call in Regex.Matches(text, @"ShaderBytecode\.Compile\(\s*(" + kVerbatim + @"|\w+)"))
                    sources[$"{Path.GetFileName(file)}:{text.Take(call.Index).Count(c => c == '\n') + 1}"] = Resolve(call.Groups[1].Value);
            }
            return sources;
        }

        [Fact]
        public void EveryShaderSource_CompilesAsHlslComputeShader()
        {
            var sources = ShaderSources();
            // Pins the exact number of calls found, so a missed or extra match fails here.
            Assert.Equal(22, sources.Count);

            string path = Path.Combine(Path.GetTempPath(), $"screenlink-{Guid.NewGuid():N}.hlsl");
            var failures = new List<string>();
            try
            {
                foreach (var (place, source) in sources)
                {
                    File.WriteAllText(path, source);
                    // -D reads HLSL, -V compiles to SPIR-V, -S comp and -e main set the stage and
                    // entry point, and the binary is discarded to /dev/null.
                    using var process = Process.Start(new ProcessStartInfo("glslangValidator", $"-D -V -S comp -e main -o /dev/null \"{path}\"")
                    {
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    });
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        failures.Add(place + ": " + output);
                }
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Empty(failures);
        }
    }
}
