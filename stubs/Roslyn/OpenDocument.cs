// Stand-in for Roslyn's editor layer (the part of Roslyn that Visual Studio's editor carries and no
// package registry serves): the one extension method that LineOfTokens calls. Outside Visual Studio
// there is no open workspace, so each call builds a Document in an ad hoc workspace from the
// snapshot's text, in C# or Visual Basic after the buffer's content type.
using Microsoft.VisualStudio.Text;

namespace Microsoft.CodeAnalysis.Text
{
    internal static class Extensions
    {
        public static Document GetOpenDocumentInCurrentContextWithChanges(this ITextSnapshot snapshot)
        {
            string language = snapshot.ContentType.IsOfType("CSharp") ? LanguageNames.CSharp
                : snapshot.ContentType.IsOfType("Basic") ? LanguageNames.VisualBasic : null;
            if (language == null)
                return null;
            var workspace = new AdhocWorkspace();
            Project project = workspace.AddProject("OpenDocument", language);
            return workspace.AddDocument(project.Id, "OpenDocument", SourceText.From(snapshot.GetText()));
        }
    }
}
