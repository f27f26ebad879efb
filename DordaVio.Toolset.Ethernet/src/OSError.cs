using System;

namespace DordaVio.Toolset.Ethernet
{
#pragma warning disable 0419

   /// <summary>
   /// Defines to definitive OS error codes.
   /// </summary>
   /// <seealso cref="http://msdn.microsoft.com/en-us/library/ms740668.aspx"/>
   [Obsolete("Use OSError from Qualefen.Chp.Communication library insread.")]
   public enum OSError : int
   {
      /// <summary>
      /// The operation was successful.
      /// </summary>
      None = 0,

      /// <summary>
      /// The operation was successful (the same value as <see cref="None"/>).
      /// </summary>
      OK = None,

      /// <summary>
      /// The IEEE error base place holder.
      /// </summary>
      IeeeErrorBase = 0,

      /// <summary>
      /// The operation was cancelled.
      /// </summary>
      OperationCanceled = 40,

      /// <summary>
      /// The OS does not support the operation (the CHP error base, 100, plus 27).
      /// </summary>
      OperationUnsupported = 127,
   }

#pragma warning restore 0419
}
