/*
 * Runs a test and reports its progress both as a fraction and as text.
 */
using System;

namespace DordaVio.Toolset.Ethernet.Diagnostics
{
   public interface IDiagnosticTest
   {
      void Run();

      IProgress<double> ProgressProportion { get; }

      IProgress<string> ProgressText { get; }
   }
}
