/*
 * Carries what one compile produced: the emit success flag, the diagnostics to report, and the DLL
 * and PDB bytes. Diagnostics is taken apart from the EmitResult so that a caller can merge
 * analyzer findings into it. The byte arrays are null after a failed emit, and the PDB bytes are
 * also null outside debug builds.
 */
using System.Collections.Generic;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;

namespace Aras.Server.Core
{
    internal class RoslynServerMethodCompilationResult
    {
        public RoslynServerMethodCompilationResult(EmitResult emitResult, IReadOnlyCollection<Diagnostic> diagnostics, byte[] assemblyContent = null, byte[] assemblyPdbContent = null)
        {
            this.Diagnostics = diagnostics;
            this.AssemblyContent = assemblyContent;
            this.AssemblyPdbContent = assemblyPdbContent;
            this.Success = emitResult.Success;
        }

        public IReadOnlyCollection<Diagnostic> Diagnostics { get; }
        public bool Success { get; }
        public byte[] AssemblyContent { get; }
        public byte[] AssemblyPdbContent { get; }
    }
}
