using System;
using System.Runtime.Serialization;

namespace DordaVio.DataAccess {
	/// <summary>
	/// Represents data access errors.
	/// </summary>
	[Serializable]
	public class DataAccessException : Exception {
		/// <summary>
		/// Initializes a new instance of the <see cref="DataAccessException"/> class.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Usage", "CA2236:CallBaseClassMethodsOnISerializableTypes")]
		protected DataAccessException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataAccessException"/> class.
		/// </summary>
		public DataAccessException(string message, Exception innerException) : base(message, innerException) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataAccessException"/> class.
		/// </summary>
		public DataAccessException(string message, int hResult) : base(message) {
			// Keeps the native error code on the exception so callers can tell which failure
			// occurred after the message has been chosen.
			HResult = hResult;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataAccessException"/> class.
		/// </summary>
		public DataAccessException(string message) : base(message) {
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DataAccessException"/> class.
		/// </summary>
		public DataAccessException() : base() {
		}

		/// <summary>
		/// Only forwards to the base; kept as an override so subclasses can extend it and still
		/// call through.
		/// </summary>
		[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Design", "CA1062:Validate arguments of public methods")]
		public override void GetObjectData(SerializationInfo info, StreamingContext context) {
			base.GetObjectData(info, context);
		}
	}
}
