// Stand-in for the maker's Think.Compiler library (not to be had): compiles C# sources in memory through
// Roslyn (Microsoft.CodeAnalysis.CSharp), referencing the runtime's assemblies and those of the given types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Think.Compiler
{
    public enum LogLevel
    {
        Warning,
        Error
    }

    public class Compiler
    {
        public byte[] Compile(string[] sources, IEnumerable<Type> types, Action<LogLevel, string> log)
        {
            var assemblies = types.Select(t => t.Assembly).ToList();
            var paths = Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location), "*.dll")
                .Concat(assemblies.Concat(assemblies.SelectMany(a => a.GetReferencedAssemblies()).Select(Assembly.Load)).Select(a => a.Location))
                .Where(p => p.Length > 0)
                .Distinct();

            var compilation = CSharpCompilation.Create(
                "JsonRpcProxy_" + Guid.NewGuid().ToString("N"),
                sources.Select(s => CSharpSyntaxTree.ParseText(s)),
                paths.Select(p => MetadataReference.CreateFromFile(p)),
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            using (var stream = new MemoryStream())
            {
                var result = compilation.Emit(stream);

                foreach (var diagnostic in result.Diagnostics.Where(d => d.Severity >= DiagnosticSeverity.Warning))
                    log(diagnostic.Severity == DiagnosticSeverity.Error ? LogLevel.Error : LogLevel.Warning, diagnostic.ToString());

                return result.Success ? stream.ToArray() : null;
            }
        }
    }
}
