/*
 * Emits a prepared Compilation to memory and packages the outcome as a
 * RoslynServerMethodCompilationResult. Compile calls DoCompile, which calls EmitAssembly. In debug
 * mode the source is embedded in a portable PDB, and both the DLL and the PDB are also written to
 * the paths in CompilationOptions. DoCompile is protected so a subclass can emit a different
 * compilation and attach its own diagnostics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace Aras.Server.Core
{
    internal class RoslynServerMethodCompiler : IRoslynServerMethodCompiler
    {
        private readonly Compilation _compilation;

        public RoslynServerMethodCompiler(Compilation compilation, ServerMethodCompilationOptions compilationOptions)
        {
            this._compilation = compilation ?? throw new ArgumentNullException(nameof(compilation));
            this.CompilationOptions = compilationOptions ?? throw new ArgumentNullException(nameof(compilationOptions));
        }

        public ServerMethodCompilationOptions CompilationOptions { get; }

        public virtual RoslynServerMethodCompilationResult Compile()
        {
            var emitResult = DoCompile(_compilation, out var outputAssemblyBytes, out var outputPdbBytes);
            return new RoslynServerMethodCompilationResult(emitResult, emitResult.Diagnostics, outputAssemblyBytes, outputPdbBytes);
        }

        protected EmitResult DoCompile(Compilation compilation, out byte[] dllBytes, out byte[] pdbBytes)
        {
            pdbBytes = null;

            // In release no PDB stream is created, so Emit writes only the DLL and pdbBytes stays
            // null.
            using (var dllMs = new MemoryStream())
            using (var pdbMs = CompilationOptions.IsDebug ? new MemoryStream() : null)
            {
                var emitResult = EmitAssembly(compilation, dllMs, pdbMs);

                dllBytes = null;
                if (emitResult.Success)
                {
                    // Bytes are copied only on success; a failed emit leaves both arrays null.
                    dllBytes = dllMs.ToArray();

                    if (CompilationOptions.IsDebug)
                    {
                        pdbBytes = pdbMs.ToArray();

                        // In debug the temp directory is created if needed, then the PDB and the
                        // DLL are saved to AssemblySymbolsPath and AssemblyPath.
                        if (!Directory.Exists(CompilationOptions.AssemblyTempDirectory))
                        {
                            Directory.CreateDirectory(CompilationOptions.AssemblyTempDirectory);
                        }

                        File.WriteAllBytes(CompilationOptions.AssemblySymbolsPath, pdbBytes);
                        File.WriteAllBytes(CompilationOptions.AssemblyPath, dllBytes);
                    }
                }

                GC.Collect();
                return emitResult;
            }
        }

        private EmitResult EmitAssembly(Compilation compilation, Stream dllMs, Stream pdbMs)
        {
            EmitOptions emitOptions = null;
            List<EmbeddedText> embendedTexts = null;

            if (CompilationOptions.IsDebug)
            {
                Encoding encoding = Encoding.UTF8;
                // The source is re-encoded as UTF-8 bytes so that SourceText can carry a SHA-1
                // checksum and be embeddable. Setting throwIfBinaryDetected to false accepts any
                // content.
                byte[] buffer = encoding.GetBytes(CompilationOptions.AssemblyInfo.SourceCode);
                SourceText sourceText = SourceText.From(buffer, buffer.Length, encoding, SourceHashAlgorithm.Sha1, throwIfBinaryDetected: false, canBeEmbedded: true);
                // Builds a full assembly rather than metadata only, with a portable PDB that
                // records AssemblySymbolsPath.
                emitOptions = new(false, DebugInformationFormat.PortablePdb, CompilationOptions.AssemblySymbolsPath);
                // The embedded text uses SourceCodePath, the same path given to the syntax tree,
                // so the PDB entry matches the parsed source.
                embendedTexts = new() { EmbeddedText.FromSource(CompilationOptions.SourceCodePath, sourceText) };
            }

            // In release both emitOptions and embedendTexts are null, so Emit uses its defaults
            // and embeds nothing.
            var emitResult = compilation.Emit(dllMs, pdbMs, embeddedTexts: embendedTexts, options: emitOptions);
            return emitResult;
        }
    }
}
