using Microsoft.VisualStudio.Debugger.Interop;

namespace IxreLix
{
    /// <summary>
    /// What PackageImpl asks of the tagger it keeps for each source file.
    /// </summary>
    interface IV15Tagger
    {
        void RemoveAllTags();
        void HardReset();
        void OnExitBreakMode();
        bool WantsLocals();
        void OnExpressionsDirty(uint statementLineNumber, uint statementColumn, IDebugExpressionContext2 expressionContext, LocalVariable[] localVariables);
    }
}
