// A stand-in for WPF's PresentationFramework under Mono (see stubs/PresentationCore): no windows are shown.

namespace System.Windows.Controls
{
	public class ValidationResult
	{
		public ValidationResult(bool isValid, object errorContent)
		{
			IsValid = isValid;
			ErrorContent = errorContent;
		}

		public static ValidationResult ValidResult { get; } = new ValidationResult(true, null);

		public bool IsValid { get; }

		public object ErrorContent { get; }
	}
}
