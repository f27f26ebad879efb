/*
 * Base for diagnostic tests: it holds the proportion and text progress sinks given at
 * construction, which subclasses report to from their blocking Run.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Diagnostics
{
    public abstract class DiagnosticTest : IDiagnosticTest
    {
        protected DiagnosticTest(IProgress<double> progressProportion, IProgress<string> progressText)
        {
            ProgressProportion = progressProportion;
            ProgressText = progressText;
        }

        public IProgress<double> ProgressProportion { get; private set; }
        public IProgress<string> ProgressText { get; private set; }
        public abstract void Run();
    }
}
