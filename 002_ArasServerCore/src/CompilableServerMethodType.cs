/*
 * Names server method languages as short values: C# 0, Visual Basic 1.
 */
namespace Aras.Server.Core;

internal enum CompilableServerMethodType : short
{
    CSharp = 0,
    VisualBasic = 1,
}
