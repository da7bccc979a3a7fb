using Autodesk.Revit.DB;
using System.Linq;

namespace CalroRo.RevitSelector
{
    /// <summary>
    /// Decides how to proceed when model errors occur.
    /// only works when using a transaction
    /// </summary>
    public sealed class RollbackErrors : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            // Warnings alone, or no failures, give Continue; one error-severity message is enough
            // to return ProceedWithRollBack.
            return (accessor.GetFailureMessages().Any(f => f.GetSeverity() == FailureSeverity.Error)) ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
